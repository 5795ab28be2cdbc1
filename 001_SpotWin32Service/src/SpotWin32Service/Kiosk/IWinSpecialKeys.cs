namespace SpotWin32Service.Kiosk;

/// <summary>
/// The Windows, Alt and Ctrl keys, turned off through the Scancode Map.
/// </summary>
public interface IWinSpecialKeys
{
    bool Enable();

    bool Disable();
}

namespace SpotWin32Service.Kiosk;

/// <summary>
/// The autorun policy that keeps Explorer from opening drives.
/// </summary>
public interface IWinAutorunExplorer
{
    bool Enable();

    bool Disable();
}

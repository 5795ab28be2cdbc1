namespace SpotWin32Service.Kiosk;

/// <summary>
/// Restarts the machine.
/// </summary>
public interface IWinReboot
{
    bool Reboot();
}

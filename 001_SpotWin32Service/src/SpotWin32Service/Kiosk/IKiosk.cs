namespace SpotWin32Service.Kiosk;

/// <summary>
/// Kiosk mode as the checker turns it off.
/// </summary>
public interface IKiosk
{
    void DisableKioskMode(string userName, string appName);
}

namespace SpotWin32Service.Kiosk;

/// <summary>
/// The command prompt, task manager, registry tools and control panel policies.
/// </summary>
public interface IWinAdminAccess
{
    void Enable(string userName = "");

    void Disable(string userName = "");
}

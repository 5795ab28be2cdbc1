namespace SpotWin32Service.Kiosk;

/// <summary>
/// The touch keyboard service workaround.
/// </summary>
public interface IWinOskIssue
{
    void EnableTouchService(bool force, bool disable);
}

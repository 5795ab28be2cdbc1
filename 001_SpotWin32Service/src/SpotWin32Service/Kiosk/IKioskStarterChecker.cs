namespace SpotWin32Service.Kiosk;

/// <summary>
/// Watches that KioskStarter runs while the machine is in kiosk mode.
/// </summary>
public interface IKioskStarterChecker
{
    void Start();

    void Stop();

    void OnPowerResumeOrSessionEnd();

    void OnSystemShutdown();
}

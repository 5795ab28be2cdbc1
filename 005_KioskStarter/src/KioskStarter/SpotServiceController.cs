/*
 * Looks up the Windows service named LauncherServiceName through ServiceController and returns
 * true only when its status is Running.
 */
using System.ServiceProcess;

namespace KioskStarter;

internal class SpotServiceController : ISpotServiceController
{
    public const string LauncherServiceName = "SpotService";

    public bool IsRunning()
    {
        using var spotService = new ServiceController(LauncherServiceName);
        return spotService.Status == ServiceControllerStatus.Running;
    }
}

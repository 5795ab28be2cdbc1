/*
 * Groups the process operations Starter relies on: starting userinit and checking for explorer,
 * RuntimeBroker and the Launcher service; starting, finding and versioning the Launcher; and
 * shutting this app down.
 */
using Spot.Common.Win32;

namespace KioskStarter;

public interface IProcesses
{
    void StartUserInit();
    Task CheckExplorerExeAsync();
    Task CheckRuntimeBrokerExeAsync();
    Task CheckLauncherServiceAsync();

    void StartLauncher();
    bool IsLauncherInstalled();
    Version GetRegisteredLauncherVersion();
    string GetLauncherAppName();
    ISystemProcess GetLauncherProcess();

    void ShutdownCurrentApp();

    int LauncherHomeButtonProcessId();
}

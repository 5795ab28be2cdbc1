using System.Diagnostics;

namespace LauncherInstaller
{
    /// <summary>
    /// Which flavour this run is, told from the running exe's name as the service's
    /// KioskStarterChecker tells them: 02_LauncherInstaller_app_… installs only the app,
    /// 01_LauncherInstaller_service_… only the service, and any other name (LauncherInstaller_…)
    /// is the combined installer, which installs both.
    /// </summary>
    internal static class DecoupledInstaller
    {
        private const string AppPrefix = "02_LauncherInstaller_app_";
        private const string ServicePrefix = "01_LauncherInstaller_service_";

        private static readonly string ProcessName = Process.GetCurrentProcess().ProcessName;

        public static readonly bool IsDecoupledInstallerApp = ProcessName.StartsWith(AppPrefix);

        public static readonly bool IsDecoupledInstallerService = ProcessName.StartsWith(ServicePrefix);

        public static bool IsDecoupledInstaller => IsDecoupledInstallerApp || IsDecoupledInstallerService;
    }
}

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
        private const string AppPreffix = "02_LauncherInstaller_app_";
        private const string ServicePreffix = "01_LauncherInstaller_service_";

        private static readonly string ProcessName = Process.GetCurrentProcess().ProcessName;

        public static readonly bool IsDecoupledInstallerApp = ProcessName.StartsWith(AppPreffix);

        public static readonly bool IsDecoupledInstallerService = ProcessName.StartsWith(ServicePreffix);

        public static bool IsDecoupledInstaller => IsDecoupledInstallerApp || IsDecoupledInstallerService;
    }
}

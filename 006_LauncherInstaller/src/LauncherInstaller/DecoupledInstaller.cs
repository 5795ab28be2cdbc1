namespace LauncherInstaller
{
    /// <summary>
    /// Which flavour this build is. The default build is the combined installer, which installs
    /// both the service and the app; a build with DECOUPLED_INSTALLER_APP or
    /// DECOUPLED_INSTALLER_SERVICE defined installs only that half.
    /// </summary>
    internal static class DecoupledInstaller
    {
#if DECOUPLED_INSTALLER_APP
        public static readonly bool IsDecoupledInstallerApp = true;
#else
        public static readonly bool IsDecoupledInstallerApp = false;
#endif

#if DECOUPLED_INSTALLER_SERVICE
        public static readonly bool IsDecoupledInstallerService = true;
#else
        public static readonly bool IsDecoupledInstallerService = false;
#endif

        public static bool IsDecoupledInstaller => IsDecoupledInstallerApp || IsDecoupledInstallerService;
    }
}

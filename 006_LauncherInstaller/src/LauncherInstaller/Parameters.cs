/*
 * Wraps the startup arguments and supplies the default settings path, which is looked up in the
 * current folder only when no path argument was given.
 */
using System.Windows;

namespace LauncherInstaller
{
    internal class Parameters
    {
        private readonly InstallerArguments _installerArguments;

        public Parameters(StartupEventArgs startupEventArgs)
        {
            _installerArguments = new InstallerArguments(startupEventArgs.Args);
        }

        public bool HasQuietArg => _installerArguments.HasQuietArg;

        public bool HasUninstallArg => _installerArguments.HasUninstallArg;

        public bool HasNoOnboardingArg => _installerArguments.HasNoOnboardingArg;

        public bool HasAllUsersArg => _installerArguments.HasAllUsersArg;

        public string GetSettingsFilePath()
        {
            // The lambda delays creating ImportSettings until InstallerArguments actually needs
            // the fallback.
            return _installerArguments.GetSettingsFilePath(() => new ImportSettings().GetSettingsFileInCurrentFolder());
        }
    }
}

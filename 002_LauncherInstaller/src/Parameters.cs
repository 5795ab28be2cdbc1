/*
 * Wraps the WPF startup arguments and exposes the same flags; when no settings path is given on
 * the command line, the settings file found in the current folder is used.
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
			return _installerArguments.GetSettingsFilePath(() => new ImportSettings().GetSettingsFileInCurrentFolder());
		}
	}
}

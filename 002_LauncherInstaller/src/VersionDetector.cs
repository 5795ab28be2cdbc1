/*
 * Decides whether the UI treats the app as already installed. An app-only build needs the package
 * to be present, a service-only build needs service files whose product version is at least this
 * package's version, and the combined build needs any file in the service install folder; for the
 * app-only and combined builds ComparePackageVersion must then return zero or below. Any exception
 * makes the answer false.
 */
using System.Linq;
using System.Diagnostics;
using System;
using LauncherInstaller.Resources;
using System.IO;
using System.Threading.Tasks;

namespace LauncherInstaller
{
	internal static class VersionDetector
	{
		public static async Task<bool> IsAppInstalled()
		{
			try
			{
				var isInstalled = false;
				if (DecoupledInstaller.IsDecoupledInstallerApp)
				{
					isInstalled = IsPackageInstalled();

					if (isInstalled)
					{
						isInstalled = await AreWeInstallingSameOrLowerPackageVersion();
					}

					return isInstalled;
				}

				if (DecoupledInstaller.IsDecoupledInstallerService)
				{
					return AreWeInstallingSameOrLowerServiceVersion();
				}

				isInstalled = ExistsFilesOnServiceInstallPath();

				if (isInstalled)
				{
					isInstalled = await AreWeInstallingSameOrLowerPackageVersion();
				}

				return isInstalled;
			}
			catch (Exception ex)
			{
				BaseProcess.WriteLog("AppInstalled exception:" + ex.Message, true);

				return false;
			}
		}

		private static bool ExistsFilesOnServiceInstallPath()
		{
			// True only if the folder exists and directly holds at least one file; subfolders
			// alone do not count.
			return Directory.Exists(BaseProcess.SERVICE_INSTALL_PATH) && Directory.GetFiles(BaseProcess.SERVICE_INSTALL_PATH).Any();
		}

		private static async Task<bool> AreWeInstallingSameOrLowerPackageVersion()
		{
			return await App.InstallProcess.ComparePackageVersion() <= 0;
		}

		private static bool IsPackageInstalled()
		{
			try
			{
				var appPackage = InstallersCommonClasses.PackageUtils.GetAppPackage(new InstallersCommonClasses.Logs(BaseProcess.Logger));
				return appPackage != null;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static bool AreWeInstallingSameOrLowerServiceVersion()
		{
			if (!ExistsFilesOnServiceInstallPath())
			{
				return false;
			}

			// An installed service of the same or a newer version counts; an older one is reported
			// as not installed. A ProductVersion that Version cannot parse throws and falls to the
			// catch above.
			var fileVersion = new Version(FileVersionInfo.GetVersionInfo(BaseProcess.SERVICE_FULL_PATH).ProductVersion);
			// For example an installed 2.1.0 against a packaged 2.0.5 gives true; a null
			// PackageVersion makes the Version constructor throw, which also ends as false.
			return fileVersion >= new Version(App.PackageVersion);
		}
	}
}

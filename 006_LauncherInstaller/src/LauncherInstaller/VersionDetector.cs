/*
 * Decides whether the UI should treat the product as already installed, with one rule per mode.
 * App-only mode needs an installed package whose version compares at or below the installer's.
 * Service-only mode compares the service executable's product version with the embedded package
 * version. The combined mode needs files in the service folder plus the same package comparison.
 * Any exception counts as not installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LauncherInstaller
{
    static class VersionDetector
    {
        public static async Task<bool> IsAppInstalled()
        {
            try
            {
                if (DecoupledInstaller.IsDecoupledInstallerApp)
                {
                    bool installed = IsPackageInstalled();

                    if (installed)
                    {
                        installed = await AreWeInstallingSameOrLowerPackageVersion();
                    }

                    return installed;
                }

                if (DecoupledInstaller.IsDecoupledInstallerService)
                {
                    return AreWeInstallingSameOrLowerServiceVersion();
                }

                bool filesOnServiceInstallPath = ExistsFilesOnServiceInstallPath();

                if (filesOnServiceInstallPath)
                {
                    // Files alone are not enough: a compare result above zero turns the answer to
                    // false.
                    filesOnServiceInstallPath = await AreWeInstallingSameOrLowerPackageVersion();
                }

                return filesOnServiceInstallPath;
            }
            catch (Exception ex)
            {
                BaseProcess.WriteLog("AppInstalled exception:" + ex.Message, true);

                return false;
            }
        }

        private static bool ExistsFilesOnServiceInstallPath()
        {
            return
                Directory.Exists(BaseProcess.SERVICE_INSTALL_PATH) &&
                Directory.GetFiles(BaseProcess.SERVICE_INSTALL_PATH).Any();
        }

        private static async Task<bool> AreWeInstallingSameOrLowerPackageVersion()
        {
            // A result of zero or below counts as installed; ComparePackageVersion defines the
            // sign.
            return await App.InstallProcess.ComparePackageVersion() <= 0;
        }

        private static bool IsPackageInstalled()
        {
            try
            {
                InstallersCommonClasses.AppPackage packageInfo = InstallersCommonClasses.PackageUtils.GetAppPackage(new InstallersCommonClasses.Logs(BaseProcess.Logger));
                return packageInfo != null;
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

            // A product version that Version cannot parse, or a null package version, throws here,
            // and IsAppInstalled reports false. For example, service 3.2.0 against package 3.1.9
            // gives true, and 3.1.0 against 3.1.9 gives false.
            var actualServiceVersion = new Version(FileVersionInfo.GetVersionInfo(BaseProcess.SERVICE_FULL_PATH).ProductVersion);
            Version installerPackageVersion = new Version(App.PackageVersion);

            // The same or a newer installed service counts as installed; an older one reports
            // false.
            return actualServiceVersion >= installerPackageVersion;
        }
    }
}

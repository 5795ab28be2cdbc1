using InstallersCommonClasses;
using PackageInstaller.Helpers;
using System;
using System.IO;
using System.Threading.Tasks;

namespace PackageInstaller.Functions
{
    internal class Uninstall
    {
        public async Task<int> UninstallPackage()
        {
            int result = 0;

            try
            {
                Package package = new Package();
                // A failed package uninstall does not stop cleanup of the companion executables
                // and settings. It only marks the result as failed.
                await package.UninstallPackage();
            }
            catch (Exception e)
            {
                Program.Log.WriteLog($"UninstallPackage failed, error message: {e.Message}", error: true);
                Program.Log.WriteLog($"Full Stacktrace: {e.StackTrace}", error: true);
                result = 1;
            }

            // Cleanup is best-effort: a failing step is logged and counted instead of escaping.
            // The shared settings are removed only when no all-users install is still present.
            result |= SafeCleanup(() =>
                UninstallExecutableDependency(Install.HomeButtonInstallSubfolder));
            result |= SafeCleanup(() =>
                UninstallExecutableDependency(Install.ToastNotificationInstallSubfolder));

            if (SharedSettingsCleanup.ShouldRemoveSharedSettings(new SystemRegistry()))
            {
                result |= SafeCleanup(() =>
                    SharedSettingsCleanup.DeleteSharedSettingsFiles(
                        InstallerPaths.GetSharedSettingsPath(isForMachine: false)));
            }

            // The results are combined with bitwise OR, so any failed step, whether the uninstall
            // or a cleanup, gives exit code 1.
            return result != 0 ? 1 : 0;
        }

        /// <summary>
        /// Removes the machine-wide provisioned package together with the companion executables,
        /// the shared settings files, the device licensing values and the orphaned package data.
        /// Used by the <c>deprovision</c> subcommand.
        /// </summary>
        public async Task<int> DeprovisionPackage()
        {
            int result = 0;
            bool deprovisioned = false;
            // The family name is read before deprovisioning, because the orphaned-data cleanup
            // later needs it after the package is gone.
            string packageFamilyName = Package.GetPackageFamilyName();

            try
            {
                Package package = new Package();
                deprovisioned = await package.DeprovisionPackageForAllUsers();
                // A false return, not only an exception, counts as a failure and blocks clearing
                // the markers.
                if (!deprovisioned)
                {
                    result = 1;
                }
            }
            catch (Exception e)
            {
                Program.Log.WriteLog($"DeprovisionPackage failed, error message: {e.Message}", error: true);
                Program.Log.WriteLog($"Full Stacktrace: {e.StackTrace}", error: true);
                result = 1;
            }

            result |= SafeCleanup(() =>
                UninstallExecutableDependency(Install.HomeButtonInstallSubfolder));
            result |= SafeCleanup(() =>
                UninstallExecutableDependency(Install.ToastNotificationInstallSubfolder));
            // Shared settings are removed unconditionally here, unlike in UninstallPackage,
            // because this command removes the all-users install itself.
            result |= SafeCleanup(() =>
                SharedSettingsCleanup.DeleteSharedSettingsFiles(
                    InstallerPaths.GetSharedSettingsPath(isForMachine: false)));

            result |= SafeCleanup(() =>
                new DeviceLicenseRegistryCleanup(new SystemRegistry()).DeleteDeviceLicensingValues());

            result |= SafeCleanup(() =>
                new OrphanedPackageDataCleanup(new SystemRegistry()).DeleteOrphanedPackageData(packageFamilyName));

            // Clear the machine-wide install markers LAST and only when every teardown step above
            // succeeded, so a partially torn-down machine is not advertised as fully removed.
            if (deprovisioned && result == 0)
            {
                AllUsersInstallRegistry allUsersRegistry =
                    new AllUsersInstallRegistry(new SystemRegistry());
                int markerResult = SafeCleanup(() => allUsersRegistry.ClearProvisionedVersion());
                result |= markerResult;
                // The all-users flag is cleared only after the version is gone, so the flag is
                // never left unset while a provisioned version is still recorded.
                if (markerResult == 0)
                {
                    result |= SafeCleanup(() => allUsersRegistry.SetInstalledForAllUsers(false));
                }
            }

            return result != 0 ? 1 : 0;
        }

        /// <summary>
        /// Guarded variant of <see cref="SharedSettingsCleanup.SafeCleanup"/>: a failing step is
        /// logged and counted as a failed cleanup step rather than escaping up through the
        /// uninstall/deprovision command.
        /// </summary>
        private static int SafeCleanup(Action cleanup)
        {
            return SharedSettingsCleanup.SafeCleanup(cleanup, LogCleanupFailure);
        }

        private static void LogCleanupFailure(Exception ex)
        {
            Program.Log.WriteLog($"Cleanup step failed, error message: {ex.Message}", error: true);
            Program.Log.WriteLog($"Full Stacktrace: {ex.StackTrace}", error: true);
        }

        private static void UninstallExecutableDependency(string folder)
        {
            string destinationPath = Install.ExecutableDependencyFolder(folder);
            // A missing folder counts as already removed rather than as a failure.
            if (Directory.Exists(destinationPath))
            {
                Directory.Delete(path: destinationPath, recursive: true);
            }
        }
    }
}

/*
 * Runs the uninstall as a fixed sequence: extract the helper executables, remove the app package,
 * then remove the service, reporting progress at 0, 33 and 100. The package step has three forms.
 * An all-users install is deprovisioned either in this process (service-only mode) or through the
 * package helper. A per-user install is removed by the helper run unelevated. Each step signals
 * failure by throwing, which Uninstall turns into a false result, and the extracted helpers are
 * deleted afterwards either way.
 */
using InstallersCommonClasses;
using System;
using System.Threading.Tasks;
using static LauncherInstaller.Resources.ResourcesUtils;

namespace LauncherInstaller
{
    public class UninstallProcess : BaseProcess
    {
        public UninstallProcess()
        {
        }

        public async Task<bool> Uninstall(bool silent = false)
        {
            try
            {
                OnProgressChanged(0);

                // The helpers must be on disk before any step below launches them from the temp
                // folder.
                CopyEmbeddedFiles();

                // Always false in app-only mode, which sends that mode to the per-user path.
                if (IsInstalledForAllUsers())
                {
                    if (DecoupledInstaller.IsDecoupledInstallerService)
                    {
                        await DeprovisionInProcess();
                    }
                    else
                    {
                        await DeprovisionPackage();
                    }
                }
                else
                {
                    await UninstallPackage();
                }

                // Progress jumps from 0 to 33 after the package step, and the service step carries
                // it to 100.
                OnProgressChanged(33);

                await UninstallService();

                OnProgressChanged(100);

                WriteLog(GetStringResource("UninstallProgress_Caption"), false);
            }
            catch (Exception)
            {
                // Any exception from any step becomes false, and no later step runs.
                return false;
            }
            finally
            {
                // Runs on success and on failure alike, removing the extracted helpers.
                RemoveEmbeddedFiles();
            }

            return true;
        }

        private async Task UninstallPackage()
        {
            // Service-only mode has no package to remove, so this step is skipped there.
            if (DecoupledInstaller.IsDecoupledInstallerService)
            {
                return;
            }

            WriteLog(GetStringResource("UninstallProgress_Ok_UninstallingPackage"), false);

            // true requests the unelevated launch used for a per-user package; a nonzero exit code
            // aborts the uninstall.
            int exitCode = await Task.Run(() => LaunchSubprocess(PACKAGE_INSTALLER_FILE_NAME, "uninstall", true));

            if (exitCode != 0)
            {
                WriteLog("Error uninstalling package", true);
                throw new Exception();
            }

            WriteLog(GetStringResource("UninstallProgress_Succesful"), false);
        }

        private static bool IsInstalledForAllUsers()
        {
            if (DecoupledInstaller.IsDecoupledInstallerApp)
            {
                return false;
            }

            // Queries the registry through AllUsersInstallRegistry, fresh on every call.
            AllUsersInstallRegistry requestRegistry = new AllUsersInstallRegistry(new SystemRegistry());
            return requestRegistry.IsInstalledForAllUsers();
        }

        private async Task DeprovisionInProcess()
        {
            WriteLog(GetStringResource("UninstallProgress_Ok_UninstallingPackage"), false);

            // Off the UI thread: the deprovision runs blocking helpers (registry, PowerShell subprocess).
            int exitCode = await Task.Run(() => AllUsersDeprovision.RunAllUsersUninstall(
                new SystemRegistry(),
                BaseProcess.Logger.WriteLog,
                InstallerPaths.GetSharedSettingsPath(false),
                script => AllUsersDeprovision.RunEncodedPowerShell(script, BaseProcess.Logger.WriteLog)));

            if (exitCode != 0)
            {
                string message = "All-users deprovision/cleanup reported a failure; gate left set so the next attempt retries.";
                WriteLog(message, true);
                throw new Exception(message);
            }

            WriteLog(GetStringResource("UninstallProgress_Succesful"), false);
        }

        private async Task DeprovisionPackage()
        {
            if (DecoupledInstaller.IsDecoupledInstallerService)
            {
                return;
            }

            WriteLog(GetStringResource("UninstallProgress_Ok_UninstallingPackage"), false);

            // Passing false skips the unelevated route, unlike the per-user uninstall.
            int exitCode = await Task.Run(() => LaunchSubprocess(PACKAGE_INSTALLER_FILE_NAME, "deprovision", false));

            if (exitCode != 0)
            {
                string message = "Error de-provisioning package (exit code " + exitCode + ")";
                WriteLog(message, true);
                throw new Exception(message);
            }

            WriteLog(GetStringResource("UninstallProgress_Succesful"), false);
        }

        private async Task UninstallService()
        {
            // App-only mode leaves the service in place.
            if (DecoupledInstaller.IsDecoupledInstallerApp)
            {
                return;
            }

            WriteLog(GetStringResource("InstallationProgress_StopService"), false);

            // A failure here comes after the package step has already run, so a false result can
            // mean a partial uninstall.
            int exitCode = await Task.Run(() => LaunchSubprocess(SERVICE_INSTALLER_FILE_NAME, "uninstall", false));

            if (exitCode != 0)
            {
                WriteLog("Error uninstalling service", true);
                throw new Exception();
            }

            WriteLog(GetStringResource("UninstallProgress_Service_Successful"), false);
        }
    }
}

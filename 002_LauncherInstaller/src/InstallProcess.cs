/*
 * Installs the launcher by running helper executables as subprocesses and, in some install modes,
 * by sending requests to a Windows service through ServiceMessages. Install first gets a step plan
 * from SilentInstallDecision and checks the Windows version. It then copies the embedded files,
 * installs the service, and installs the package either machine-wide or per user, with optional
 * all-users provisioning. Last, it restores sideload mode, reports progress and logs a summary.
 * Steps signal failure by throwing, and Install turns that into an exit code: 0 for success, 3 for
 * a service that was registered but never ran, 1 for anything else.
 */
using WPFCustomMessageBox;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Reflection;
using LauncherInstaller.ServiceCommunication;
using LauncherInstaller.Resources;
using InstallersCommonClasses;
using System.Text;

namespace LauncherInstaller
{
    public class InstallProcess : BaseProcess
    {
        /// <summary>
        /// Created by SetSideloadMode and used, then stopped, by RestoreSideloadMode, so those two
        /// calls must come as a pair; it is only assigned on the decoupled installer path.
        /// </summary>
        private ServiceMessages _serviceMessages;
        /// <summary>
        /// CheckWindowsVersion tests this and MinimumOSBuildVersion separately, so both must be
        /// met.
        /// </summary>
        private static readonly int MinimumOSMajorVersion = 10;
        private static readonly int MinimumOSBuildVersion = 18362; //1903
        private static readonly string KIOSKSTARTER_FILE_NAME = "KioskStarter.exe";
        /// <summary>
        /// Handed to the package installer's launchApp command, so it must match where the service
        /// installer puts KioskStarter.exe.
        /// </summary>
        public static readonly string KIOSKSTARTER_FULL_PATH = SERVICE_INSTALL_PATH + "\\" + KIOSKSTARTER_FILE_NAME;
        /// <summary>
        /// The service installer subprocess reports "registered but not running" with this code,
        /// and Install returns the same value to its own caller.
        /// </summary>
        private const int ServiceRegisteredNotRunningExitCode = 3;

        public InstallProcess() { }

        /// <summary>
        /// Carries the registered-but-not-running outcome out of InstallService so that Install can
        /// return code 3 rather than the generic 1.
        /// </summary>
        private class ServiceNotRunningException : Exception { }

        #region Install
        /// <summary>
        /// Returns 0 on success, 3 when the plan treats a non-running service as fatal, and 1 for
        /// any other failure. Progress is reported at 0, 10, 40, 90 and 100 along the way.
        /// </summary>
        public async Task<int> Install(bool launchOnSuccess, string settingsFilePath, bool noOnboarding, bool silent, bool allUsers)
        {
            int returnValue = 0;
            // The plan is computed once from the install context and the flags. Every branch
            // below, and the summary, read this same plan.
            InstallStepPlan plan = SilentInstallDecision.Plan(BaseProcess.CurrentInstallContext, silent, allUsers);

            try
            {
                // Throws on an unsupported Windows version, which lands in the generic catch and
                // gives exit code 1.
                CheckWindowsVersion();
                OnProgressChanged(0);

                if (plan.RunMachineWideInstall)
                {
                    InstallerPaths.EnsureInstallerTempFolder();
                }

                // The subprocesses launched below rely on these extracted files;
                // RemoveEmbeddedFiles deletes them near the end of Install.
                CopyEmbeddedFiles();
                OnProgressChanged(10);

                await InstallService(plan);
                OnProgressChanged(40);

                // Install machine-wide when the plan asks for it, otherwise install per-user.
                if (plan.RunMachineWideInstall)
                {
                    BaseProcess.WriteLog("[machine context] Skipping per-user package install: no interactive user session is available to this installer. Installing machine-wide instead.");
                    await InstallPackageMachineWide(settingsFilePath);
                }
                else
                {
                    await InstallPackage(settingsFilePath, noOnboarding, silent);
                    // A decoupled installer app provisions only when the registry shows an
                    // all-users install. The plan's provision flag applies only to the other case.
                    if (DecoupledInstaller.IsDecoupledInstallerApp)
                    {
                        await ProvisionForAllUsersOtaIfGated();
                    }
                    else if (plan.RunProvisionAfterPerUserInstall)
                    {
                        await ProvisionForAllUsers();
                    }
                }
                OnProgressChanged(90);

                WriteLog(ResourcesUtils.GetStringResource("InstallationProgress_WaitingToComplete"));
            }
            catch (ServiceNotRunningException)
            {
                returnValue = ServiceRegisteredNotRunningExitCode;
            }
            catch (Exception)
            {
                returnValue = 1;
            }
            finally
            {
                // Runs after both success and failure, and a failed restore turns even a
                // successful install into exit code 1. The called method logs its own errors and
                // returns false instead of throwing.
                if (!await RestoreSideloadModeFromServiceInstaller())
                {
                    returnValue = 1;
                }
            }

            OnProgressChanged(100);

            // The tablet-mode prompt and the app launch run only after a fully successful install.
            if (returnValue == 0)
            {
                WriteLog(ResourcesUtils.GetStringResource("InstallationProgress_Succesful"));

                if (!silent)
                {
                    await ShowTabletModeSettings();
                }

                // If the caller asked for a launch but the plan forbids it, the launch is skipped
                // and only logged.
                if (launchOnSuccess && !plan.RunAppLaunch)
                {
                    BaseProcess.WriteLog("[machine context] Skipping post-install app launch: there is no user session to launch into. Launcher starts for each user at their next sign-in.");
                }
                else if (launchOnSuccess)
                {
                    await LaunchApp();
                }
            }

            RemoveEmbeddedFiles();
            WriteInstallSummary(returnValue, plan);

            return returnValue;
        }

        /// <summary>
        /// For example, a plan that runs only the service and the per-user install logs
        /// "service=run, machineWideInstall=skipped, perUserInstall=run, provision=skipped,
        /// appLaunch=skipped". The second argument to WriteLog is true only on failure.
        /// </summary>
        private static void WriteInstallSummary(int returnValue, InstallStepPlan plan)
        {
            StringBuilder steps = new StringBuilder();
            steps.Append(plan.RunServiceInstall ? "service=run" : "service=skipped");
            steps.Append(plan.RunMachineWideInstall ? ", machineWideInstall=run" : ", machineWideInstall=skipped");
            steps.Append(plan.RunPerUserPackageInstall ? ", perUserInstall=run" : ", perUserInstall=skipped");
            steps.Append(plan.RunProvisionAfterPerUserInstall ? ", provision=run" : ", provision=skipped");
            steps.Append(plan.RunAppLaunch ? ", appLaunch=run" : ", appLaunch=skipped");

            bool succeeded = returnValue == 0;
            BaseProcess.WriteLog(
                $"INSTALL SUMMARY: outcome={(succeeded ? "Success" : "Failure")}, " +
                $"context={BaseProcess.CurrentInstallContext}, exitCode={returnValue}, {steps}",
                !succeeded);
        }

        /// <summary>
        /// For example, version 10.0.17763 fails because its build number 17763 is below 18362, and
        /// 10.0.19041 passes.
        /// </summary>
        private static void CheckWindowsVersion()
        {
            OperatingSystem osVersion = Environment.OSVersion;
            if (osVersion.Version.Major < MinimumOSMajorVersion || osVersion.Version.Build < MinimumOSBuildVersion)
            {
                WriteLog($"Minimum Windows version supported is {MinimumOSMajorVersion}.0.{MinimumOSBuildVersion}.0, current version is {osVersion.Version}", true);
                throw new Exception();
            }
        }

        /// <summary>
        /// Does nothing for the decoupled installer app. Otherwise it restores sideload mode first,
        /// then runs the service installer, and maps its exit code: 0 continues, 3 either throws
        /// ServiceNotRunningException or only logs a warning depending on the plan, and any other
        /// value throws.
        /// </summary>
        private async Task InstallService(InstallStepPlan plan)
        {
            if (DecoupledInstaller.IsDecoupledInstallerApp)
            {
                return;
            }

            bool sideloadModeRestored = await RestoreSideloadModeFromServiceInstaller();
            if (!sideloadModeRestored)
            {
                WriteLog("Error installing service", true);
                throw new Exception();
            }

            WriteLog(ResourcesUtils.GetStringResource("InstallationProgress_StopService"));

            int serviceInstallExitCode = await Task.Run(() =>
            {
                // Passes the package version, the path of this running assembly and the decoupled
                // flag, in that order, as the service installer's install command.
                var arg = $"install {App.PackageVersion} \"{Assembly.GetExecutingAssembly().Location}\" {DecoupledInstaller.IsDecoupledInstaller}";

                return LaunchSubprocess(BaseProcess.SERVICE_INSTALLER_FILE_NAME, arg, false);
            });

            if (serviceInstallExitCode == ServiceRegisteredNotRunningExitCode)
            {
                // Only a plan that requires a running service makes this fatal; otherwise the
                // install goes on with just a warning.
                if (plan.ServiceNotRunningIsFatal)
                {
                    WriteLog("SpotService was registered but never reached Running; failing the install.", true);
                    throw new ServiceNotRunningException();
                }

                WriteLog("WARNING: SpotService was registered but never reached Running. The install will continue, but Launcher may not work until the service starts.");
            }
            else if (serviceInstallExitCode != 0)
            {
                WriteLog("Error installing service", true);
                throw new Exception();
            }
        }

        /// <summary>
        /// Returns true without running anything for the decoupled installer. Otherwise it runs the
        /// service installer with the restoredSideloadMode argument. Exceptions are caught and
        /// reported as false, which lets Install call this from its finally block without throwing
        /// from there.
        /// </summary>
        private async Task<bool> RestoreSideloadModeFromServiceInstaller()
        {
            try
            {
                if (DecoupledInstaller.IsDecoupledInstaller)
                {
                    return true;
                }

                var exitCode = await Task.Run(() =>
                {
                    var arg = "restoredSideloadMode";
                    return LaunchSubprocess(BaseProcess.SERVICE_INSTALLER_FILE_NAME, arg, false);
                });

                if (exitCode != 0) 
                {
                    WriteLog("Error restoring sideload mode", true);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                WriteLog(BaseProcess.AppNameLog + " RestoreSideloadModeFromServiceInstaller failed, error message: " + ex.Message, true);
                WriteLog(string.Format("Full Stacktrace: {0}", ex), true);
                return false;
            }
        }

        /// <summary>
        /// Returns without installing for the decoupled installer service. The decoupled installer
        /// requires SpotService to be running first and shows an error dialog if it is not, unless
        /// the install is silent.
        /// </summary>
        private async Task InstallPackage(string settingsFilePath, bool noOnboarding, bool silent)
        {
            if (DecoupledInstaller.IsDecoupledInstallerService)
            {
                return;
            }

            WriteLog(ResourcesUtils.GetStringResource("InstallationProgress_InstallingPackage"));

            if (DecoupledInstaller.IsDecoupledInstaller && !CheckServiceInstalled(silent))
            {
                WriteLog("Error installing package. Service is not installed/running", true);
                throw new Exception();
            }

            await InstallPackage(settingsFilePath, noOnboarding);
        }

        /// <summary>
        /// Sideload mode is switched on before the package installer runs, and the finally block
        /// switches it back even when the install fails or throws.
        /// </summary>
        private async Task InstallPackage(string settingsFilePath, bool noOnboarding)
        {
            try
            {
                await SetSideloadMode();
                // For example, with settingsFilePath "settings.json" and noOnboarding set, the
                // argument becomes: install "settings.json" /no-onboarding.
                var arg = string.IsNullOrWhiteSpace(settingsFilePath) ? "install" : $"install \"{settingsFilePath}\"";
                if (noOnboarding)
                {
                    arg += " /no-onboarding";
                }

                int exitCode = await Task.Run(() => LaunchSubprocess(BaseProcess.PACKAGE_INSTALLER_FILE_NAME, arg, true));

                if (exitCode != 0)
                {
                    WriteLog("Error installing package", true);
                    throw new Exception();
                }
            }
            catch (Exception ex)
            {
                WriteLog("Error installing package: " + ex.Message, true);
                throw ex;
            }
            finally
            {
                await RestoreSideloadMode();
            }
        }

        /// <summary>
        /// The machine-wide path needs the bundled package version and passes it as a quoted
        /// argument, followed by the settings path when one is given. Unlike the per-user path, it
        /// changes no sideload mode and has no onboarding flag.
        /// </summary>
        private async Task InstallPackageMachineWide(string settingsFilePath)
        {
            WriteLog(ResourcesUtils.GetStringResource("InstallationProgress_InstallingPackage"));

            string version = App.PackageVersion;
            if (string.IsNullOrWhiteSpace(version))
            {
                WriteLog("Cannot install machine-wide: the bundled package version could not be read.", true);
                throw new Exception("Cannot install machine-wide: the bundled package version could not be read.");
            }

            int exitCode = await Task.Run(() =>
            {
                var arg = string.IsNullOrWhiteSpace(settingsFilePath)
                    ? $"install-machine \"{version}\""
                    : $"install-machine \"{version}\" \"{settingsFilePath}\"";

                return LaunchSubprocess(BaseProcess.PACKAGE_INSTALLER_FILE_NAME, arg, false);
            });

            if (exitCode != 0)
            {
                var message = $"Error installing package machine-wide (exit code {exitCode})";
                WriteLog(message, true);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Returns without doing anything for the decoupled installer. Otherwise it runs the
        /// package installer's provision command and throws with the exit code if that command
        /// fails.
        /// </summary>
        private async Task ProvisionForAllUsers()
        {
            if (DecoupledInstaller.IsDecoupledInstaller)
            {
                return;
            }

            WriteLog("Provisioning package for all users...");

            int exitCode = await Task.Run(() => LaunchSubprocess(BaseProcess.PACKAGE_INSTALLER_FILE_NAME, "provision", false));

            if (exitCode != 0)
            {
                var message = $"Error provisioning package for all users (exit code {exitCode})";
                WriteLog(message, true);
                throw new Exception(message);
            }
        }

        // Provisions for all users only when an all-users installation is detected.
        private async Task ProvisionForAllUsersOtaIfGated()
        {
            // When the gate is unreadable, the shared folder is missing, or extraction fails, the
            // method logs and returns without throwing. A per-user OTA install therefore still
            // ends as a success in those cases.
            bool allUsersInstall;
            try
            {
                allUsersInstall = new AllUsersInstallRegistry(new SystemRegistry()).IsInstalledForAllUsers();
            }
            catch (Exception ex)
            {
                WriteLog("OTA update: all-users gate unreadable, treating as per-user. " + ex.Message, true);
                return;
            }

            if (!allUsersInstall)
            {
                WriteLog("OTA update: per-user installation, skipping all-users provisioning.");
                return;
            }

            WriteLog("OTA update: all-users installation detected, provisioning via service...");

            // This method does not create the shared folder, so provisioning is skipped until the
            // folder exists.
            string sharedFolder = InstallerPaths.GetSharedSettingsPath(false);
            if (!Directory.Exists(sharedFolder))
            {
                WriteLog("OTA update: shared all-users folder missing (expected from the service installer); skipping provisioning, will retry next cycle.", true);
                return;
            }

            string packagePath = System.IO.Path.Combine(sharedFolder, EmbeddedFiles.PACKAGE_FILE_NAME);
            // Unpacks the bundled package into the shared folder so the service can read it from
            // packagePath.
            int extractExitCode = await Task.Run(() =>
            {
                var arg = $"extract \"{packagePath}\"";
                return LaunchSubprocess(BaseProcess.PACKAGE_INSTALLER_FILE_NAME, arg, true);
            });

            if (extractExitCode != 0)
            {
                WriteLog("OTA update: package extraction failed, skipping provisioning. Per-user install stands; will retry next cycle.", true);
                return;
            }

            // This is a separate connection from _serviceMessages, so it leaves the
            // SetSideloadMode/RestoreSideloadMode pair untouched.
            ServiceMessages provisioningServiceMessages = new ServiceMessages();
            bool sideloadModeRequested = false;
            ProvisionPackageResult? provisionResult = null;
            try
            {
                provisioningServiceMessages.InitServiceConnection();

                // The flag is set before the send, so the finally block still tries a restore if
                // SendSetSideloadMode throws partway through.
                sideloadModeRequested = true;
                // A failure to enable sideload mode is only logged, and provisioning is still
                // attempted.
                if (!await provisioningServiceMessages.SendSetSideloadMode())
                {
                    WriteLog("OTA update: failed to enable sideload mode for provisioning.", true);
                }

                provisionResult = await provisioningServiceMessages.SendProvisionPackage(packagePath, App.PackageVersion);
                // Any other value, including null, matches no case and logs nothing here.
                switch (provisionResult)
                {
                    case ProvisionPackageResult.Provisioned:
                        WriteLog("OTA update: all-users provisioning succeeded.");
                        break;
                    case ProvisionPackageResult.ServiceError:
                        WriteLog("OTA update: service reported provisioning failure; provisioned version not advanced, will retry next cycle.", true);
                        break;
                    case ProvisionPackageResult.TimedOut:
                        // The service may still be provisioning; leave the extracted package in place.
                        WriteLog("OTA update: provisioning timed out; service may still be provisioning, leaving extracted package in place. Provisioned version not advanced, will retry next cycle.", true);
                        break;
                }
            }
            catch (Exception ex)
            {
                WriteLog("OTA update: all-users provisioning error: " + ex.Message, true);
            }
            finally
            {
                if (sideloadModeRequested)
                {
                    try
                    {
                        await provisioningServiceMessages.SendRestoreSideloadMode();
                    }
                    catch (Exception ex)
                    {
                        WriteLog("OTA update: failed to restore sideload mode: " + ex.Message, true);
                    }
                }

                // Stopped only after the restore request, because that request uses this same
                // connection.
                provisioningServiceMessages.Stop();

                // Remove the extracted package unless provisioning timed out.
                if (provisionResult.GetValueOrDefault() != ProvisionPackageResult.TimedOut)
                {
                    try
                    {
                        if (File.Exists(packagePath))
                        {
                            File.Delete(packagePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog("OTA update: could not delete extracted package " + packagePath + ": " + ex.Message, true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true without a connection when not running as the decoupled installer. Otherwise
        /// it opens a new service connection and stores it in _serviceMessages, which
        /// RestoreSideloadMode later stops.
        /// </summary>
        private async Task<bool> SetSideloadMode()
        {
            if (!DecoupledInstaller.IsDecoupledInstaller)
            {
                return true;
            }

            _serviceMessages = new ServiceMessages();
            _serviceMessages.InitServiceConnection();
            return await _serviceMessages.SendSetSideloadMode();
        }

        /// <summary>
        /// The finally block stops the connection opened by SetSideloadMode. The null-conditional
        /// covers the non-decoupled path, where no connection was created.
        /// </summary>
        private async Task<bool> RestoreSideloadMode()
        {
            try
            {
                if (!DecoupledInstaller.IsDecoupledInstaller)
                {
                    return true;
                }

                return await _serviceMessages.SendRestoreSideloadMode();
            }
            finally
            {
                _serviceMessages?.Stop();
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the error dialog on the UI thread and waits for it to close
        /// before returning false.
        /// </summary>
        private bool CheckServiceInstalled(bool silent)
        {
            if (IsSpotServiceInstalledAndRunning())
            {
                return true;
            }

            if (!silent)
            {
                string messageBoxMessage = string.Format(ResourcesUtils.GetStringResource("InstallationProgress_CheckingServiceInstalled_Message"), APP_NAME);
                string messageBoxCaption = string.Format(ResourcesUtils.GetStringResource("InstallationProgress_CheckingServiceInstalled_Caption"), APP_NAME);
                string ok = ResourcesUtils.GetStringResource("OkButton");

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => CustomMessageBox.ShowOK(messageBoxMessage, messageBoxCaption, ok, MessageBoxImage.Error)));
            }

            return false;
        }

        protected static bool IsSpotServiceInstalledAndRunning()
        {
            // Matches the name exactly and requires the Running status, so a service that is
            // stopped or still starting counts as not available.
            ServiceController[] services = ServiceController.GetServices();
            return services != null && services.Any(s => s.ServiceName == "SpotService" && s.Status == ServiceControllerStatus.Running);
        }

        private void LaunchWindowsSettingsPage(string settingsPageUri)
        {
            // The ms-settings URI is opened through the shell because UseShellExecute is true.
            Uri uri = new Uri(settingsPageUri);
            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = uri.ToString()
            });
        }

        /// <summary>
        /// Loops for as long as the registry reports tablet mode. Each pass shows a dialog, opens
        /// the Settings page, waits, shows a confirmation, then checks the registry again. Errors
        /// are logged and swallowed, so this prompt never changes the install result.
        /// </summary>
        private async Task ShowTabletModeSettings()
        {
            try
            {
                if (DecoupledInstaller.IsDecoupledInstallerService)
                {
                    return;
                }

                WriteLog("Checking tablet mode is disabled...");

                while (GetTabletMode())
                {
                    // display message to the user to turn off tablet mode
                    var message = ResourcesUtils.GetStringResource("InstallationProgress_CheckingTabletMode_Message");
                    var caption = ResourcesUtils.GetStringResource("InstallationProgress_CheckingTabletMode_Caption");

                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                        new Action(() => CustomMessageBox.ShowOK(message, caption, ResourcesUtils.GetStringResource("InstallationProgress_CheckingTabletMode_ShowSettings"))));

                    // open Settings to the appropriate page
                    LaunchWindowsSettingsPage("ms-settings:tabletmode");

                    // Gives Settings a moment to open before the confirmation dialog appears on
                    // top of it.
                    await Task.Delay(1000);

                    // display message to the user to go back and read the notification
                    message = ResourcesUtils.GetStringResource("InstallationProgress_CheckingTabletMode_ConfirmMessage");
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                        new Action(() => MessageBox.Show(message, caption, MessageBoxButton.OK)));
                }
            }
            catch (Exception ex)
            {
                WriteLog(BaseProcess.AppNameLog + " ShowTabletModeSettings failed, error message: " + ex.Message, true);
                WriteLog("Full Stacktrace: " + ex.ToString(), true);
            }
        }

        private static bool GetTabletMode()
        {
            // Registry.GetValue returns null when the key is missing and 0 when only the value is
            // missing, and Convert.ToBoolean maps both to false. A stored 1 gives true.
            return Convert.ToBoolean(Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\ImmersiveShell", "TabletMode", 0));
        }

        /// <summary>
        /// Does nothing for the decoupled installer service. A non-zero exit code from the package
        /// installer is only logged, so a failed launch does not change Install's return value.
        /// </summary>
        private async Task LaunchApp()
        {
            if (DecoupledInstaller.IsDecoupledInstallerService)
            {
                return;
            }

            var launchResult = await Task.Run(() =>
            {
                // Convert.ToBoolean turns KioskMode into True or False in the argument, followed
                // by the quoted KioskStarter path.
                var arg = $"launchApp {Convert.ToBoolean(App.KioskMode)} \"{KIOSKSTARTER_FULL_PATH}\"";
                return LaunchSubprocess(BaseProcess.PACKAGE_INSTALLER_FILE_NAME, arg, true);
            });

            if (launchResult != 0)
            {
                BaseProcess.WriteLog("Error launching app", true);
            }
        }
        #endregion

        /// <summary>
        /// Returns 0 without running anything for the decoupled installer service. Otherwise it
        /// extracts the embedded files and returns the package installer's exit code for the
        /// version comparison.
        /// </summary>
        public Task<int> ComparePackageVersion()
        {
            if (DecoupledInstaller.IsDecoupledInstallerService)
            {
                return Task.FromResult(0);
            }

            CopyEmbeddedFiles();
            return Task.Run(() =>
            {
                // Only the bundled package version is passed; what the returned exit code means is
                // decided by the package installer.
                var arg = $"comparePacakageInstalled {App.PackageVersion}";
                return LaunchSubprocess(BaseProcess.PACKAGE_INSTALLER_FILE_NAME, arg, true);
            });
        }
    }
}

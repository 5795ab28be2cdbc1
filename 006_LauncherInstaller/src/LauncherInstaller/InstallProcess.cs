/*
 * Installs the launcher by running a fixed sequence: a Windows version check, extraction of
 * embedded files, a service-installer subprocess, a package-installer subprocess with sideload
 * mode switched on around it, optional all-users provisioning, and then, on success, the
 * tablet-mode prompt and app launch. Install drives the sequence, reports progress at 0, 10, 40,
 * 90 and 100, and turns any thrown exception into return code 1. The DecoupledInstaller flags skip
 * some steps, or send sideload-mode requests over ServiceMessages instead of the service
 * installer. The _serviceMessages field is shared by SetSideloadMode and RestoreSideloadMode, so
 * those two must run as a pair, in that order.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using WPFCustomMessageBox;
using LauncherInstaller.ServiceCommunication;
using LauncherInstaller.Resources;
using Microsoft.Win32;
using InstallersCommonClasses;

namespace LauncherInstaller
{
    public class InstallProcess : BaseProcess
    {
        #region Fields

        /// <summary>
        /// Taken together with the build below, the minimum accepted version is 10.0.18362.
        /// </summary>
        private static readonly int MinimumOSMajorVersion = 10;
        private static readonly int MinimumOSBuildVersion = 18362;

        private static readonly string KIOSKSTARTER_FILE_NAME = "KioskStarter.exe";
        /// <summary>
        /// Passed to the package installer by LaunchApp as the third "launchApp" argument.
        /// </summary>
        public static readonly string KIOSKSTARTER_FULL_PATH = BaseProcess.SERVICE_INSTALL_PATH + "\\" + KIOSKSTARTER_FILE_NAME;

        /// <summary>
        /// Set only by SetSideloadMode on the decoupled-installer path, then used and stopped by
        /// RestoreSideloadMode; it stays null on the other paths.
        /// </summary>
        private ServiceMessages _serviceMessages;
        #endregion

        #region Public Methods

        public InstallProcess() : base()
        {
        }

        /// <summary>
        /// Returns 0 on success and 1 on any failure; helper methods log their own errors before
        /// throwing, so this method only records the code.
        /// </summary>
        public async Task<int> Install(bool launchOnSuccess, string settingsFilePath, bool noOnboarding, bool silent, bool allUsers)
        {
            int returnValue = 0;

            try
            {
                CheckWindowsVersion();
                OnProgressChanged(0);
                CopyEmbeddedFiles();
                OnProgressChanged(10);

                await InstallService();
                OnProgressChanged(40);
                await InstallPackage(settingsFilePath, noOnboarding, silent);
                // The decoupled app reads the all-users decision from the registry gate; otherwise
                // the caller's allUsers flag decides.
                if (DecoupledInstaller.IsDecoupledInstallerApp)
                {
                    // OTA path: provision for all users only when the all-users flag is set.
                    await ProvisionForAllUsersOtaIfGated();
                }
                else if (allUsers)
                {
                    /* User explicitly chose the all-users option: also provision the package for all users. */
                    await ProvisionForAllUsers();
                }
                OnProgressChanged(90);

                WriteLog(ResourcesUtils.GetStringResource("InstallationProgress_WaitingToComplete"));
            }
            catch(Exception)
            {
                returnValue = 1;
            }
            finally
            {
                // Runs even after a failure, so sideload mode is always asked to be restored; a
                // failed restore turns an otherwise successful run into 1.
                if(!await RestoreSideloadModeFromServiceInstaller())
                    returnValue = 1;
            }
            OnProgressChanged(100);
            // The tablet-mode prompt and the app launch happen only when every step, including the
            // restore, succeeded.
            if(returnValue == 0)
            {
                WriteLog(ResourcesUtils.GetStringResource("InstallationProgress_Succesful"));

                if (!silent)
                {
                    await ShowTabletModeSettings();
                }

                if (launchOnSuccess)
                {
                    await LaunchApp();
                }
            }
            // Embedded files are removed only after the launch, because LaunchApp still runs the
            // extracted package installer.
            RemoveEmbeddedFiles();
            return returnValue;
        }

        #endregion

        #region Private Methods

        private static void CheckWindowsVersion()
        {
            OperatingSystem os = Environment.OSVersion;
            // Major and Build are checked separately: 10.0.17763 fails on the build, while
            // 10.0.19045 passes both checks.
            if (os.Version.Major < MinimumOSMajorVersion ||
                os.Version.Build < MinimumOSBuildVersion)
            {
                WriteLog(string.Format("Minimum Windows version supported is {0}.0.{1}.0, current version is {2}", MinimumOSMajorVersion, MinimumOSBuildVersion, os.Version), true);
                // A bare exception is enough here, because Install only needs to know that a step
                // failed and the reason is already logged.
                throw new Exception();
            }
        }

        /// <summary>
        /// Skipped for the decoupled app; otherwise it first runs the sideload-mode restore and
        /// aborts if that fails, then runs the service installer, where any non-zero exit code
        /// throws.
        /// </summary>
        private async Task InstallService()
        {
            if (DecoupledInstaller.IsDecoupledInstallerApp)
            {
                return;
            }

            if (!await RestoreSideloadModeFromServiceInstaller())
            {
                WriteLog("Error installing service", true);
                throw new Exception();
            }

            WriteLog(ResourcesUtils.GetStringResource("InstallationProgress_StopService"));

            if (await Task.Run(() =>
            {
                // The arguments are the verb, the package version, the quoted path of the running
                // assembly and the decoupled flag, which formats as True or False.
                string parameters = string.Format("{0} {1} \"{2}\" {3}", "install", App.PackageVersion, Assembly.GetExecutingAssembly().Location, DecoupledInstaller.IsDecoupledInstaller);
                return LaunchSubprocess(SERVICE_INSTALLER_FILE_NAME, parameters, false);
            }) != 0)
            {
                WriteLog("Error installing service", true);
                throw new Exception();
            }
        }

        /// <summary>
        /// Reports failure as false instead of throwing, so it can be used inside Install's finally
        /// block without hiding the original outcome.
        /// </summary>
        private async Task<bool> RestoreSideloadModeFromServiceInstaller()
        {
            try
            {
                // On the decoupled-installer path the restore goes through RestoreSideloadMode
                // instead, so there is nothing to do here.
                if (DecoupledInstaller.IsDecoupledInstaller) return true;
                if (await Task.Run(() =>
                {
                    string parameters = "restoredSideloadMode";
                    return LaunchSubprocess(SERVICE_INSTALLER_FILE_NAME, parameters, false);
                }) != 0)
                {
                    WriteLog("Error restoring sideload mode", true);
                    return false;
                }
                return true;
            }
            catch (Exception exc)
            {
                WriteLog($"{BaseProcess.AppNameLog} RestoreSideloadModeFromServiceInstaller failed, error message: {exc.Message}", true);
                WriteLog($"Full Stacktrace: {exc}", true);
                return false;
            }
        }

        /// <summary>
        /// Skipped for the decoupled service. For the decoupled installer, the service must already
        /// be running, because sideload mode is then requested through it.
        /// </summary>
        private async Task InstallPackage(string settingsFilePath, bool noOnboarding, bool silent)
        {
            if (DecoupledInstaller.IsDecoupledInstallerService)
            {
                return;
            }

            WriteLog($"{ResourcesUtils.GetStringResource("InstallationProgress_InstallingPackage")}");
            if (DecoupledInstaller.IsDecoupledInstaller && !CheckServiceInstalled(silent))
            {
                WriteLog("Error installing package. Service is not installed/running", true);
                throw new Exception();
            }

            await InstallPackage(settingsFilePath, noOnboarding);
        }

        /// <summary>
        /// Turns sideload mode on, runs the package installer, and always restores sideload mode in
        /// finally; errors are logged and rethrown to Install.
        /// </summary>
        private async Task InstallPackage(string settingsFilePath, bool noOnboarding)
        {
            try
            {
                await SetSideloadMode();
                if (await Task.Run(() =>
                {
                    // An empty or whitespace path gives "install"; a path C:\s.json with
                    // noOnboarding gives install "C:\s.json" /no-onboarding.
                    string parameters = string.IsNullOrWhiteSpace(settingsFilePath) ? "install" : "install \"" + settingsFilePath +"\"";
                    if (noOnboarding)
                    {
                        parameters += " /no-onboarding";
                    }
                    return LaunchSubprocess(PACKAGE_INSTALLER_FILE_NAME, parameters, true);
                }) != 0)
                {
                    WriteLog("Error installing package", true);
                    throw new Exception();
                }
            }
            catch(Exception exc)
            {
                WriteLog($"Error installing package: {exc.Message}", true);
                throw exc;
            }
            finally
            {
                // Also stops the service connection that SetSideloadMode opened, so the connection
                // does not stay open when installation fails.
                await RestoreSideloadMode();
            }
        }

        /// <summary>
        /// A no-op for the decoupled installer; a non-zero exit code from "provision" throws with
        /// that code, and Install then returns 1.
        /// </summary>
        private async Task ProvisionForAllUsers()
        {
            if (DecoupledInstaller.IsDecoupledInstaller)
            {
                return;
            }

            WriteLog("Provisioning package for all users...");
            int exitCode = await Task.Run(() => LaunchSubprocess(PACKAGE_INSTALLER_FILE_NAME, "provision", false));
            if (exitCode != 0)
            {
                string message = string.Format("Error provisioning package for all users (exit code {0})", exitCode);
                WriteLog(message, true);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Every failure here is logged and ends the method without throwing, so an OTA run keeps
        /// its successful per-user install and retries provisioning on a later cycle.
        /// </summary>
        private async Task ProvisionForAllUsersOtaIfGated()
        {
            /* OTA/decoupled-installer path: per-user installations stay per-user; all-users
             * installations are provisioned again through the service. */
            bool isAllUsers;
            try
            {
                isAllUsers = new AllUsersInstallRegistry(new SystemRegistry()).IsInstalledForAllUsers();
            }
            catch (Exception exc)
            {
                // An unreadable gate is treated like a per-user install, so no provisioning is
                // attempted.
                WriteLog("OTA update: all-users gate unreadable, treating as per-user. " + exc.Message, true);
                return;
            }

            if (!isAllUsers)
            {
                WriteLog("OTA update: per-user installation, skipping all-users provisioning.");
                return;
            }

            WriteLog("OTA update: all-users installation detected, provisioning via service...");

            /* The shared folder must already exist; otherwise provisioning is skipped. */
            string sharedFolder = InstallerPaths.GetSharedSettingsPath(false);
            if (!Directory.Exists(sharedFolder))
            {
                WriteLog("OTA update: shared all-users folder missing (expected from the service installer); skipping provisioning, will retry next cycle.", true);
                return;
            }
            // The package is extracted into the shared folder so that the service can reach it by
            // this path.
            string packagePath = Path.Combine(sharedFolder, EmbeddedFiles.PACKAGE_FILE_NAME);

            // Extract the package into the shared folder, then hand it to the service for provisioning.
            if (await Task.Run(() => LaunchSubprocess(PACKAGE_INSTALLER_FILE_NAME, $"extract \"{packagePath}\"", true)) != 0)
            {
                WriteLog("OTA update: package extraction failed, skipping provisioning. Per-user install stands; will retry next cycle.", true);
                return;
            }

            // A local connection, separate from the _serviceMessages field, so this path does not
            // depend on the SetSideloadMode and RestoreSideloadMode pair.
            ServiceMessages serviceMessages = new ServiceMessages();
            // Set before the request is sent, so the restore in finally is attempted even if
            // SendSetSideloadMode throws or returns false.
            bool sideloadModeRequested = false;
            // Stays null if an exception occurs before the service answers; the cleanup check
            // below reads it through GetValueOrDefault.
            ProvisionPackageResult? provisionResult = null;
            try
            {
                serviceMessages.InitServiceConnection();

                /* Enable sideload mode for the duration of the provisioning; it is restored in finally below. */
                sideloadModeRequested = true;
                // A failed enable is only logged; the provisioning request is still sent.
                if (!await serviceMessages.SendSetSideloadMode())
                {
                    WriteLog("OTA update: failed to enable sideload mode for provisioning.", true);
                }

                ProvisionPackageResult outcome = await serviceMessages.SendProvisionPackage(packagePath, App.PackageVersion);
                provisionResult = outcome;
                // Only the three listed results are logged; any other value passes through without
                // a message.
                switch (outcome)
                {
                    case ProvisionPackageResult.Provisioned:
                        WriteLog("OTA update: all-users provisioning succeeded.");
                        break;
                    case ProvisionPackageResult.ServiceError:
                        WriteLog("OTA update: service reported provisioning failure; provisioned version not advanced, will retry next cycle.", true);
                        break;
                    case ProvisionPackageResult.TimedOut:
                        /* The service may still be provisioning: the extracted package is kept. */
                        WriteLog("OTA update: provisioning timed out; service may still be provisioning, leaving extracted package in place. Provisioned version not advanced, will retry next cycle.", true);
                        break;
                }
            }
            catch (Exception exc)
            {
                WriteLog("OTA update: all-users provisioning error: " + exc.Message, true);
            }
            finally
            {
                if (sideloadModeRequested)
                {
                    try
                    {
                        await serviceMessages.SendRestoreSideloadMode();
                    }
                    catch (Exception exc)
                    {
                        WriteLog("OTA update: failed to restore sideload mode: " + exc.Message, true);
                    }
                }
                // Stopped only after the restore request, because that request needs the open
                // connection.
                serviceMessages.Stop();

                /* Delete the extracted package unless provisioning timed out. Cleanup failures are logged, not fatal. */
                if (provisionResult.GetValueOrDefault() != ProvisionPackageResult.TimedOut)
                {
                    try
                    {
                        if (File.Exists(packagePath))
                        {
                            File.Delete(packagePath);
                        }
                    }
                    catch (Exception exc)
                    {
                        WriteLog("OTA update: could not delete extracted package " + packagePath + ": " + exc.Message, true);
                    }
                }
            }
        }

        /// <summary>
        /// Outside the decoupled installer, sideload mode is handled by the service-installer
        /// subprocess, so this returns true without doing anything.
        /// </summary>
        private async Task<bool> SetSideloadMode()
        {
            if (!DecoupledInstaller.IsDecoupledInstaller) return true;
            _serviceMessages = new ServiceMessages();
            _serviceMessages.InitServiceConnection();
            // Opens a new connection and stores it in the field, so RestoreSideloadMode must
            // follow to send the restore and stop the connection.
            return await _serviceMessages.SendSetSideloadMode();
        }

        private async Task<bool> RestoreSideloadMode()
        {
            try
            {
                if (!DecoupledInstaller.IsDecoupledInstaller) return true;
                return await _serviceMessages.SendRestoreSideloadMode();
            }
            finally
            {
                // The null-conditional call covers paths where SetSideloadMode never created a
                // connection.
                _serviceMessages?.Stop();
            }
        }

        /// <summary>
        /// Returns true only if the service is running; otherwise it shows an error dialog, unless
        /// silent, and returns false.
        /// </summary>
        private bool CheckServiceInstalled(bool silent)
        {
            if (IsSpotServiceInstalledAndRunning())
                return true;

            if (!silent)
            {
                string message = string.Format(ResourcesUtils.GetStringResource("InstallationProgress_CheckingServiceInstalled_Message"), APP_NAME);
                string caption = string.Format(ResourcesUtils.GetStringResource("InstallationProgress_CheckingServiceInstalled_Caption"), APP_NAME);
                string ok = ResourcesUtils.GetStringResource("OkButton");
                // The dialog is marshalled to the UI dispatcher because this code can run on a
                // background continuation.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { CustomMessageBox.ShowOK(message, caption, ok, MessageBoxImage.Error); }));
            }
            return false;
        }

        /// <summary>
        /// Matches the service named "SpotService" exactly; an installed but stopped service counts
        /// as not installed.
        /// </summary>
        protected static bool IsSpotServiceInstalledAndRunning()
        {
            var services = ServiceController.GetServices();
            if (services != null)
            {
                return services.Any((service) => service != null && service.ServiceName == "SpotService" && service.Status == ServiceControllerStatus.Running);
            }

            return false;
        }

        private void LaunchWindowsSettingsPage(string settingsPageUri)
        {
            var uri = new Uri(settingsPageUri);
            // Shell execution lets the ms-settings URI open the Settings app instead of being
            // started as an executable.
            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = uri.ToString()
            });
        }

        /// <summary>
        /// Repeats until the registry no longer reports tablet mode: each round shows a prompt,
        /// opens the tablet-mode settings page, waits one second, and asks for confirmation before
        /// checking again.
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
                // The loop has no upper bound; it ends only when the user turns tablet mode off or
                // an exception is caught below.
                while (GetTabletMode())
                {
                    string message = ResourcesUtils.GetStringResource("InstallationProgress_CheckingTabletMode_Message");
                    string caption = ResourcesUtils.GetStringResource("InstallationProgress_CheckingTabletMode_Caption");
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
                        CustomMessageBox.ShowOK(message, caption, ResourcesUtils.GetStringResource("InstallationProgress_CheckingTabletMode_ShowSettings"));
                    }));
                    LaunchWindowsSettingsPage("ms-settings:tabletmode");
                    await Task.Delay(1000);
                    message = ResourcesUtils.GetStringResource("InstallationProgress_CheckingTabletMode_ConfirmMessage");
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { MessageBox.Show(message, caption, MessageBoxButton.OK); }));
                }
            }
            catch (Exception exc)
            {
                WriteLog($"{BaseProcess.AppNameLog} ShowTabletModeSettings failed, error message: {exc.Message}", true);
                WriteLog($"Full Stacktrace: {exc.ToString()}", true);
            }
        }

        private static bool GetTabletMode()
        {
            // A missing value returns the default 0, and a missing key makes GetValue return null;
            // both convert to false, meaning not in tablet mode.
            return Convert.ToBoolean(Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\ImmersiveShell", "TabletMode", 0));
        }

        private async Task LaunchApp()
        {
            if (DecoupledInstaller.IsDecoupledInstallerService)
            {
                return;
            }
            // A non-zero exit code is only logged; Install's return value is already decided and
            // does not change.
            int exitCode = await Task.Run(() =>
            {
                // KioskMode is converted to a boolean and formatted as True or False, followed by
                // the quoted KioskStarter path.
                string parameters = string.Format("{0} {1} \"{2}\"", "launchApp", Convert.ToBoolean(App.KioskMode), KIOSKSTARTER_FULL_PATH);
                return LaunchSubprocess(PACKAGE_INSTALLER_FILE_NAME, parameters, true);
            });
            if (exitCode != 0)
            {
                WriteLog("Error launching app", true);
            }
        }

        /// <summary>
        /// Returns 0 at once for the decoupled service; otherwise it extracts the embedded files
        /// and returns the package installer's exit code, which that subprocess interprets.
        /// </summary>
        public Task<int> ComparePackageVersion()
        {
            if (DecoupledInstaller.IsDecoupledInstallerService) return Task.FromResult(0);

            // The embedded files are left in place after this call; only Install removes them.
            CopyEmbeddedFiles();

            return Task.Run(() =>
            {
                // The verb is sent exactly as spelled here, followed by the package version.
                string parameters = "comparePacakageInstalled " + App.PackageVersion;

                return LaunchSubprocess(PACKAGE_INSTALLER_FILE_NAME, parameters, true);
            });
        }
        #endregion        
    }
}

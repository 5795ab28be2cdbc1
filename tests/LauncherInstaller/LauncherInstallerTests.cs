/*
 * xUnit tests for the launcher installer's argument parsing, settings-file lookup, silent-install
 * planning, version detection and service messages. The argument, lookup and planning tests only
 * check returned values. The version test writes to the service's install folder and the service
 * test writes to the machine registry, and each removes or restores what it changed. FileLogger's
 * event lets the version test see what the detector logged.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using InstallersCommonClasses;
using LauncherInstaller;
using LauncherInstaller.ServiceCommunication;
using Microsoft.Win32;
using Xunit;

namespace Tests.Installers
{
    public class LauncherInstallerTests
    {
        [Fact]
        public void InstallerArgumentsReadSwitchesAndTheSettingsFile()
        {
            // Switches are found wherever they stand, and C:\kiosk.lsf is chosen over the later
            // other.lsf. The fallback throws, so passing proves it is not called when a path is
            // given.
            var quiet = new InstallerArguments(new[] { "kiosk", "/q", "/no-onboarding", "/all-users", @"C:\kiosk.lsf", "other.lsf" });
            Assert.True(quiet.HasQuietArg);
            Assert.False(quiet.HasUninstallArg);
            Assert.True(quiet.HasNoOnboardingArg);
            Assert.True(quiet.HasAllUsersArg);
            Assert.Equal(@"C:\kiosk.lsf", quiet.GetSettingsFilePath(() => throw new InvalidOperationException()));

            // Quiet is recognised as silent, /q or /quiet, and uninstall as /u.
            Assert.True(new InstallerArguments(new[] { "silent" }).HasQuietArg);
            Assert.True(new InstallerArguments(new[] { "/quiet" }).HasQuietArg);
            Assert.True(new InstallerArguments(new[] { "/u" }).HasUninstallArg);
            // /Quiet, which differs from /quiet only in case, is not read as a quiet switch.
            Assert.False(new InstallerArguments(new[] { "/Quiet", "/uninstal" }).HasQuietArg);
            // A blank argument does not count as a settings path, so the fallback's value is
            // returned.
            Assert.Equal("beside.lsf", new InstallerArguments(new[] { "/uninstall", " " }).GetSettingsFilePath(() => "beside.lsf"));
        }

        [Fact]
        public void ImportSettingsFindsTheSettingsFileBesideTheInstaller()
        {
            // A GUID-named folder keeps runs apart.
            string folder = Path.Combine(Path.GetTempPath(), "import-settings-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            try
            {
                Assert.Null(new ImportSettings(folder).GetSettingsFileInCurrentFolder());
                File.WriteAllText(Path.Combine(folder, "b.lsf"), "b");
                File.WriteAllText(Path.Combine(folder, "a.lsf"), "a");
                File.WriteAllText(Path.Combine(folder, "0.txt"), "0");
                // Only *.lsf files count and the first by name wins: a.lsf beats b.lsf although it
                // was written later, and 0.txt is ignored.
                Assert.Equal(Path.Combine(folder, "a.lsf"), new ImportSettings(folder).GetSettingsFileInCurrentFolder());
                // A folder that does not exist gives null instead of throwing.
                Assert.Null(new ImportSettings(Path.Combine(folder, "missing")).GetSettingsFileInCurrentFolder());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Lets the test choose the account Detect sees instead of querying the running one.
        /// </summary>
        private class Probe : IInstallContextProbe
        {
            public bool IsSystemAccount { get; set; }
        }

        [Fact]
        public void SilentInstallDecisionPlansEachContext()
        {
            // The system account is detected as a machine context, and any other account as
            // interactive.
            Assert.Equal(InstallContextKind.Machine, InstallContext.Detect(new Probe { IsSystemAccount = true }).Kind);
            Assert.Equal(InstallContextKind.Interactive, InstallContext.Detect(new Probe()).Kind);

            // Interactive with both flags off plans the per-user install, the app launch and the
            // service install, with a stopped service not fatal.
            var window = SilentInstallDecision.Plan(InstallContextKind.Interactive, false, false);
            Assert.False(window.Abort);
            Assert.True(window.RunPerUserPackageInstall && window.RunAppLaunch && window.RunServiceInstall);
            Assert.False(window.RunMachineWideInstall || window.RunProvisionAfterPerUserInstall || window.ServiceNotRunningIsFatal);

            // Both flags on adds provisioning after the per-user install and makes a stopped
            // service fatal.
            var quietAllUsers = SilentInstallDecision.Plan(InstallContextKind.Interactive, true, true);
            Assert.True(quietAllUsers.RunPerUserPackageInstall && quietAllUsers.RunProvisionAfterPerUserInstall && quietAllUsers.ServiceNotRunningIsFatal);

            // The machine context installs machine-wide plus the service, with no per-user step
            // and no app launch.
            var machine = SilentInstallDecision.Plan(InstallContextKind.Machine, true, false);
            Assert.True(machine.RunMachineWideInstall && machine.RunServiceInstall);
            Assert.False(machine.RunPerUserPackageInstall || machine.RunProvisionAfterPerUserInstall || machine.RunAppLaunch || machine.Abort);

            // With the first flag off the machine context aborts, and it must give a reason.
            var machineWindow = SilentInstallDecision.Plan(InstallContextKind.Machine, false, false);
            Assert.True(machineWindow.Abort);
            Assert.False(string.IsNullOrEmpty(machineWindow.AbortReason));
        }

        [Fact]
        public void SilentInstallDecisionExitCodesAndUninstallRoutes()
        {
            // Each outcome maps to its own exit code, from 0 for success to 3 for a service that
            // isn't running.
            Assert.Equal(0, SilentInstallDecision.ExitCodeFor(SilentOutcome.Success));
            Assert.Equal(1, SilentInstallDecision.ExitCodeFor(SilentOutcome.Failure));
            Assert.Equal(2, SilentInstallDecision.ExitCodeFor(SilentOutcome.UnsupportedContext));
            Assert.Equal(3, SilentInstallDecision.ExitCodeFor(SilentOutcome.ServiceNotRunning));

            // Uninstall stays per-user only for an interactive context with the flag off; the flag
            // or a machine context routes it to the elevated all-users uninstall.
            Assert.Equal(UninstallRoute.PerUser, SilentInstallDecision.RouteUninstall(InstallContextKind.Interactive, false));
            Assert.Equal(UninstallRoute.ElevatedAllUsers, SilentInstallDecision.RouteUninstall(InstallContextKind.Interactive, true));
            Assert.Equal(UninstallRoute.ElevatedAllUsers, SilentInstallDecision.RouteUninstall(InstallContextKind.Machine, false));
        }

        /// <summary>
        /// With the service's files in place the detector goes on to compare the package version
        /// through App, which needs WPF: here that step fails and is logged.
        /// </summary>
        [Fact]
        public async Task VersionDetectorComparesThePackageOnlyWhenTheServiceFilesAreThere()
        {
            // Mono has no Program Files folder: the service's install path is relative here.
            string servicePath = BaseProcess.SERVICE_INSTALL_PATH;
            // Collects everything the logger reports, to tell whether the package comparison was
            // reached.
            string logged = string.Empty;
            ((FileLogger)BaseProcess.Logger).LogMessageEvHandler += (sender, message) => logged += message;
            try
            {
                // With no service folder, and then with an empty one, the detector answers false
                // before the comparison, so nothing is logged.
                Assert.False(await VersionDetector.IsAppInstalled());
                Directory.CreateDirectory(servicePath);
                Assert.False(await VersionDetector.IsAppInstalled());
                Assert.DoesNotContain("AppInstalled exception", logged);

                // The service exe's presence sends the detector on to the comparison, which fails
                // here and is logged while the answer stays false.
                File.WriteAllText(Path.Combine(servicePath, "SpotWin32Service.exe"), "service");
                Assert.False(await VersionDetector.IsAppInstalled());
                Assert.Contains("AppInstalled exception", logged);
            }
            finally
            {
                // Removing the folder and the file lets later runs again find no service.
                Directory.Delete(servicePath, true);
            }
        }
    }

    /// <summary>
    /// The service answers the client that connected last, so this class has a service of its
    /// own.
    /// </summary>
    public class ServiceMessagesTests : IClassFixture<Tests.Service.ServiceFixture>
    {
        [Fact]
        public async Task ServiceMessagesSetAndRestoreSideloadModeThroughTheService()
        {
            const string appx = @"SOFTWARE\Policies\Microsoft\Windows\Appx";
            // Starts with sideloading off, so both the set and the restore show in the value.
            Registry.LocalMachine.CreateSubKey(appx).SetValue("AllowAllTrustedApps", 0);
            var messages = new ServiceMessages();
            // The connection is set up before any Send call and stopped in finally.
            messages.InitServiceConnection();
            try
            {
                Assert.True(await messages.SendSetSideloadMode());
                Assert.Equal(1, Registry.LocalMachine.OpenSubKey(appx).GetValue("AllowAllTrustedApps"));
                // A missing package comes back as ServiceError rather than as an exception.
                Assert.Equal(ProvisionPackageResult.ServiceError, await messages.SendProvisionPackage("/tmp/missing.msix", "2.0.0.0"));
                // Restore brings AllowAllTrustedApps back to 0.
                Assert.True(await messages.SendRestoreSideloadMode());
                Assert.Equal(0, Registry.LocalMachine.OpenSubKey(appx).GetValue("AllowAllTrustedApps"));
            }
            finally
            {
                messages.Stop();
            }
        }
    }
}

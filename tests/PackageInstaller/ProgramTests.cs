/*
 * Runs the package installer's Main in-process with each verb and checks the exit code and the
 * files and registry values it leaves behind. The tests share the machine-wide data folder and the
 * real registry. The constructor makes a per-test temp folder and the shared launcher folder.
 * Dispose removes that temp folder and the per-user package key some tests create. SettingsFile
 * writes a small settings file for the verbs that take one.
 */
extern alias PackageInstallerExe;

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using Program = PackageInstallerExe::PackageInstaller.Program;

namespace Tests.Installers
{
    /// <summary>
    /// Each verb as LauncherInstaller passes it. There is no PowerShell here, so the Appx step of
    /// a verb fails; the steps around it still run.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The launcher's machine key, where the install markers and device values are set up and
        /// checked.
        /// </summary>
        private const string LauncherKey = @"SOFTWARE\GartaNexTechnologies\Launcher";
        /// <summary>
        /// The per-user package repository key; a subkey named with a package version is how the
        /// comparison finds the installed version here.
        /// </summary>
        private const string UserPackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

        /// <summary>
        /// The shared data folder the verbs write to: Shared holds settings files and companion
        /// programs, and Staged is the unpacked package that must be gone after each verb.
        /// </summary>
        private static readonly string ProgramData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GartaNexTechnologies");
        private static readonly string Shared = Path.Combine(ProgramData, "Launcher");
        private static readonly string Staged = Path.Combine(ProgramData, "Temp", "LauncherReceiver_x64.msix");
        private static readonly string HomeButton = Path.Combine(Shared, "LauncherHomeButton", "LauncherHomeButton.exe");
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "package-installer-" + Guid.NewGuid());

        public ProgramTests()
        {
            Directory.CreateDirectory(_folder);
            Directory.CreateDirectory(Shared);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
            // Passing false means no exception when no test created the key.
            Registry.CurrentUser.DeleteSubKeyTree(UserPackagesKey, false);
        }

        private string SettingsFile()
        {
            string settings = Path.Combine(_folder, "kiosk.lsf");
            File.WriteAllText(settings, "settings");
            return settings;
        }

        [Fact]
        public void ExtractWritesTheBundledPackage()
        {
            string target = Path.Combine(_folder, "out", "launcher.msix");
            // The out folder does not exist beforehand, so a pass shows extract creates it and
            // writes a zip holding a manifest entry.
            Assert.Equal(0, Program.Main(new[] { "extract", target }));
            using (ZipArchive package = ZipFile.OpenRead(target))
            {
                Assert.NotNull(package.GetEntry("AppxManifest.xml"));
            }
            // Without a target path the verb fails with 1.
            Assert.Equal(1, Program.Main(new[] { "extract" }));
        }

        [Fact]
        public void ComparePackageInstalledAnswersAsTheInstallerReadsIt()
        {
            // With no package registered the answer is 1.
            Assert.Equal(1, Program.Main(new[] { "comparePacakageInstalled", "2.0.0.0" }));

            Registry.CurrentUser.CreateSubKey(UserPackagesKey + @"\GartaNex.Launcher_2.0.0.0_x64__dd93t4t878ybj");
            Assert.Equal(0, Program.Main(new[] { "comparePacakageInstalled", "2.0.0.0" }));
            Assert.True(Program.Main(new[] { "comparePacakageInstalled", "1.9.0.0" }) < 0);
            Assert.True(Program.Main(new[] { "comparePacakageInstalled", "2.1.0.0" }) > 0);
            Assert.Equal(1, Program.Main(new[] { "comparePacakageInstalled", "latest" }));
        }

        [Fact]
        public void InstallStagesThenFailsAtTheAppxStepAndCleansUp()
        {
            // The staged package is removed even though the verb fails.
            Assert.Equal(1, Program.Main(new[] { "install", SettingsFile(), "/no-onboarding" }));
            Assert.False(File.Exists(Staged));
        }

        [Fact]
        public void InstallMachinePublishesSettingsAndCompanionsBeforeProvisioning()
        {
            // An older settings file in the shared folder is replaced, leaving kiosk.lsf as the
            // only one.
            File.WriteAllText(Path.Combine(Shared, "old.lsf"), "old");
            // The all-users marker is cleared first, so its absence afterwards shows that a failed
            // provisioning does not set it.
            Registry.LocalMachine.CreateSubKey(LauncherKey).DeleteValue("InstallForAllUsers", false);

            Assert.Equal(1, Program.Main(new[] { "install-machine", "2.0.0.0", SettingsFile() }));
            Assert.Equal(new[] { Path.Combine(Shared, "kiosk.lsf") }, Directory.GetFiles(Shared, "*.lsf"));
            Assert.True(File.Exists(HomeButton));
            Assert.True(File.Exists(Path.Combine(Shared, "LauncherToastNotification", "LauncherToastNotification.exe")));
            Assert.False(File.Exists(Staged));
            Assert.Null(Registry.LocalMachine.OpenSubKey(LauncherKey).GetValue("InstallForAllUsers"));

            // Without the version and settings arguments the verb fails.
            Assert.Equal(1, Program.Main(new[] { "install-machine" }));
        }

        [Fact]
        public void ProvisionFailsAtTheAppxStepWithoutMarkingAllUsers()
        {
            Registry.LocalMachine.CreateSubKey(LauncherKey).DeleteValue("InstallForAllUsers", false);
            Assert.Equal(1, Program.Main(new[] { "provision" }));
            Assert.False(File.Exists(Staged));
            Assert.Null(Registry.LocalMachine.OpenSubKey(LauncherKey).GetValue("InstallForAllUsers"));
        }

        [Fact]
        public void UninstallRemovesCompanionsAndSettingsOfAPerUserInstall()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HomeButton));
            File.WriteAllText(HomeButton, "exe");
            File.WriteAllText(Path.Combine(Shared, "kiosk.lsf"), "settings");
            // A marker of 0 stands for a per-user install; its uninstall still removes companions
            // and settings even though the Appx step fails.
            Registry.LocalMachine.CreateSubKey(LauncherKey).SetValue("InstallForAllUsers", 0, RegistryValueKind.DWord);

            Assert.Equal(1, Program.Main(new[] { "uninstall" }));
            Assert.False(File.Exists(HomeButton));
            Assert.Empty(Directory.GetFiles(Shared, "*.lsf"));
        }

        [Fact]
        public void DeprovisionTearsDownWhatItCanAndKeepsTheMarkers()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HomeButton));
            File.WriteAllText(HomeButton, "exe");
            File.WriteAllText(Path.Combine(Shared, "kiosk.lsf"), "settings");
            // Deprovision removes DevicePin but keeps InstallForAllUsers and ProvisionedVersion.
            RegistryKey launcher = Registry.LocalMachine.CreateSubKey(LauncherKey);
            launcher.SetValue("DevicePin", "1234");
            launcher.SetValue("InstallForAllUsers", 1, RegistryValueKind.DWord);
            launcher.SetValue("ProvisionedVersion", "2.0.0.0");

            Assert.Equal(1, Program.Main(new[] { "deprovision" }));
            Assert.False(File.Exists(HomeButton));
            Assert.Empty(Directory.GetFiles(Shared, "*.lsf"));
            RegistryKey after = Registry.LocalMachine.OpenSubKey(LauncherKey);
            Assert.Null(after.GetValue("DevicePin"));
            Assert.Equal(1, after.GetValue("InstallForAllUsers"));
            Assert.Equal("2.0.0.0", after.GetValue("ProvisionedVersion"));
        }

        [Fact]
        public void LaunchAppStartsKioskStarterOrFails()
        {
            // The third argument is the program to start: /bin/true exits cleanly and gives 0, and
            // a path that doesn't exist gives 1.
            Assert.Equal(0, Program.Main(new[] { "launchApp", "True", "/bin/true" }));
            Assert.Equal(1, Program.Main(new[] { "launchApp", "True", Path.Combine(_folder, "KioskStarter.exe") }));
        }

        [Fact]
        public void UnknownOrMissingVerbFails()
        {
            // No verb at all fails with 1.
            Assert.Equal(1, Program.Main(new string[0]));

            // The error is on disk while the program still runs: a new log file, as at the
            // program's start, gets it at once.
            Func<string[]> logFiles = () => Directory.GetFiles(ProgramData, "*GartanexLauncherInstaller_PackageInstaller_*", SearchOption.AllDirectories);
            // The new log file is found as the difference from this earlier list; Single fails if
            // none or more than one appeared.
            string[] earlier = logFiles();
            new PackageInstallerExe::InstallersCommonClasses.Logs(new PackageInstallerExe::InstallersCommonClasses.FileLogger("GartanexLauncherInstaller_PackageInstaller"));
            var log = new FileInfo(logFiles().Except(earlier).Single());
            Assert.Equal(1, Program.Main(new[] { "reinstall" }));
            // Refresh re-reads the size from disk; without it Length keeps the value cached when
            // the FileInfo was created.
            log.Refresh();
            Assert.True(log.Length > 0);
        }
    }
}

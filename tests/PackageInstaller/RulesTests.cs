/*
 * Exercises the package installer's cleanup and setup rules against an in-memory registry fake and
 * a scratch folder under the system temp path. The constructor creates the folder and Dispose
 * deletes it recursively, so file checks see only files the current test wrote. The tests cover
 * when shared settings are removed and how the all-users flag and provisioned version live under
 * the launcher key. They also cover which licensing values are deleted, which profile and package
 * folders orphan cleanup picks, how embedded resources are copied, and the fresh-install payload
 * text.
 */
extern alias PackageInstallerExe;

using System;
using System.IO;
using System.Linq;
using PackageInstallerExe::InstallersCommonClasses;
using PackageInstallerExe::PackageInstaller.Functions;
using Xunit;

namespace Tests.Installers
{
    public class RulesTests : IDisposable
    {
        private const string Launcher = @"HKLM\SOFTWARE\GartaNexTechnologies\Launcher";
        /// <summary>
        /// xUnit builds a new instance for each test, so the Guid suffix gives every test its own
        /// folder for Dispose to delete with its contents.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "installer-rules-" + Guid.NewGuid());

        public RulesTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void SharedSettingsGoOnlyWithoutAnAllUsersInstallAndOnlyLsfFiles()
        {
            var registry = new FakeSystemRegistry();
            // With no launcher key at all, shared settings are removed; a flag of 0 still allows
            // it and only 1 prevents it.
            Assert.True(SharedSettingsCleanup.ShouldRemoveSharedSettings(registry));
            registry.Add(Launcher).Values["InstallForAllUsers"] = 0;
            Assert.True(SharedSettingsCleanup.ShouldRemoveSharedSettings(registry));
            registry.Add(Launcher).Values["InstallForAllUsers"] = 1;
            Assert.False(SharedSettingsCleanup.ShouldRemoveSharedSettings(registry));

            File.WriteAllText(Path.Combine(_folder, "a.lsf"), "a");
            File.WriteAllText(Path.Combine(_folder, "b.lsf"), "b");
            // The read-only .lsf file is expected to go as well, while notes.txt shows that other
            // extensions are kept.
            new FileInfo(Path.Combine(_folder, "b.lsf")).IsReadOnly = true;
            File.WriteAllText(Path.Combine(_folder, "notes.txt"), "keep");
            SharedSettingsCleanup.DeleteSharedSettingsFiles(_folder);
            Assert.Equal(new[] { "notes.txt" }, Directory.GetFiles(_folder).Select(Path.GetFileName));
            // Calling it on a folder that does not exist must not throw.
            SharedSettingsCleanup.DeleteSharedSettingsFiles(Path.Combine(_folder, "missing"));
        }

        [Fact]
        public void AllUsersInstallRegistryKeepsTheFlagAndVersion()
        {
            var registry = new FakeSystemRegistry();
            registry.Add(@"HKLM\SOFTWARE");
            // Only HKLM\SOFTWARE exists at first, yet the ProvisionedVersion check below finds the
            // launcher key, so the setters create it when needed.
            var allUsers = new AllUsersInstallRegistry(registry);
            Assert.False(allUsers.IsInstalledForAllUsers());

            allUsers.SetInstalledForAllUsers(true);
            allUsers.SetProvisionedVersion("2.0.0.0");
            Assert.True(allUsers.IsInstalledForAllUsers());
            Assert.Equal("2.0.0.0", registry.Keys[Launcher].Values["ProvisionedVersion"]);

            allUsers.ClearProvisionedVersion();
            // Clearing a version that is already absent must not throw.
            allUsers.ClearProvisionedVersion();
            allUsers.SetInstalledForAllUsers(false);
            Assert.False(allUsers.IsInstalledForAllUsers());
            Assert.False(registry.Keys[Launcher].Values.ContainsKey("ProvisionedVersion"));
        }

        [Fact]
        public void DeviceLicenseCleanupDeletesTheFourValuesOnly()
        {
            var registry = new FakeSystemRegistry();
            // Runs first with no launcher key, so a missing key has to be tolerated.
            new DeviceLicenseRegistryCleanup(registry).DeleteDeviceLicensingValues();

            var key = registry.Add(Launcher);
            key.Values["DeviceLicense"] = "l";
            key.Values["DevicePin"] = "p";
            key.Values["ListenPort"] = "1";
            new DeviceLicenseRegistryCleanup(registry).DeleteDeviceLicensingValues();
            Assert.Equal(new[] { "ListenPort" }, key.Values.Keys);
        }

        [Fact]
        public void OrphanedPackageDataCleanupChoosesUserProfilesAndLauncherFolders()
        {
            const string profiles = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
            var registry = new FakeSystemRegistry();
            registry.Add(profiles);
            registry.Add(profiles + @"\S-1-5-21-1-1001").Values["ProfileImagePath"] = _folder;
            registry.Add(profiles + @"\S-1-5-18").Values["ProfileImagePath"] = "/system";
            registry.Add(profiles + @"\S-1-5-21-1-1002");
            var cleanup = new OrphanedPackageDataCleanup(registry);
            // The entry with no ProfileImagePath and the S-1-5-18 entry, whose path does not exist
            // here, are left out, so only the scratch folder is returned.
            Assert.Equal(new[] { _folder }, cleanup.GetUserProfileRoots());

            string packages = Path.Combine(_folder, "AppData", "Local", "Packages");
            Directory.CreateDirectory(Path.Combine(packages, "GartaNex.Launcher_abc"));
            Directory.CreateDirectory(Path.Combine(packages, "GartaNex.LauncherTools_abc"));
            Directory.CreateDirectory(Path.Combine(packages, "Other_abc"));

            // The folders are removed through Windows' long-path prefix, which Mono rejects, so
            // the failures name the folders chosen.
            var failure = Assert.Throws<AggregateException>(() => cleanup.DeleteOrphanedPackageDataByName("GartaNex.Launcher"));
            // Each message carries the folder path between single quotes; LauncherTools_abc shares
            // the name prefix but is not chosen, and neither is Other_abc.
            Assert.Equal(new[] { Path.Combine(packages, "GartaNex.Launcher_abc") },
                failure.InnerExceptions.Select(e => e.Message.Split('\'')[1]));
            // A blank name is expected to complete without throwing.
            cleanup.DeleteOrphanedPackageData(" ");
        }

        private class RecordingLogger : IFileLogger
        {
            /// <summary>
            /// Collects every message whatever the error flag says.
            /// </summary>
            public string Written = "";
            public void WriteLog(string message, bool error) => Written += message;
        }

        [Fact]
        public void EmbeddedFilesCopyAndRemoveTheBundledFiles()
        {
            var files = new EmbeddedFiles("PackageInstaller.Files", new Logs(new RecordingLogger()));
            files.CopyEmbeddedFile(EmbeddedFiles.HOME_BUTTON_FILE_NAME, _folder);
            Assert.StartsWith("Placeholder", File.ReadAllText(Path.Combine(_folder, EmbeddedFiles.HOME_BUTTON_FILE_NAME)));

            // The sub folder does not exist beforehand, so the copy creates the target's
            // directory.
            files.CopyEmbeddedFileToFile(EmbeddedFiles.PACKAGE_FILE_NAME, Path.Combine(_folder, "sub", "p.msix"));
            Assert.True(File.Exists(Path.Combine(_folder, "sub", "p.msix")));
            // A resource that is not bundled makes this method throw FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => files.CopyEmbeddedFileToFile("missing.exe", Path.Combine(_folder, "m.exe")));

            // For the same missing resource, the folder-target variant returns without writing
            // anything.
            files.CopyEmbeddedFile("missing.exe", _folder);
            Assert.False(File.Exists(Path.Combine(_folder, "missing.exe")));
        }

        [Fact]
        public void FreshInstallPayloadCarriesTheOnboardingChoice()
        {
            // The payload is the noOnboarding? prefix followed by the bool's text, True or False.
            Assert.Equal("noOnboarding?True", FreshInstallPayload.Create(true));
            Assert.Equal("noOnboarding?False", FreshInstallPayload.Create(false));
        }
    }
}

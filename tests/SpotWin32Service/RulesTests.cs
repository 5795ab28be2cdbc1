/*
 * Exercises the Windows service's rules with fakes. It covers the device licensing registry
 * writer, how RegistryKeySetAndSave saves and restores values and loads each user's hive, the
 * scancode map built by KeyMapper, and the users file kept by IOUsersFile. It also covers the
 * deletion of temporary users and the timer that leaves kiosk mode when KioskStarter stays absent.
 * Most tests pass FakeRegistryKey, so every path resolves to one dictionary, while fakes for
 * files, commands, accounts, processes and kiosk calls script or record what the code under test
 * sees. Fakes a test does not need are passed as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Spot.Common.Win32;
using Spot.Common.Wrappers;
using SpotWin32Service.Clear;
using SpotWin32Service.Helpers;
using SpotWin32Service.Kiosk;
using SpotWin32Service.Registry;
using SpotWin32Service.Users;
using Xunit;

namespace Tests.Service
{
    public class RulesTests
    {
        [Fact]
        public void DeviceLicenseRegistryWritesOnlyListedNamesWithTheirKinds()
        {
            var key = new FakeRegistryKey();
            var registry = new DeviceLicenseRegistry(key);

            // Accepted names return true; DeviceLicense and DeviceSpot are stored as strings and
            // DeviceOnboardingCompleted as a DWord.
            Assert.True(registry.SetOrDeleteValue("DeviceLicense", "abc"));
            Assert.True(registry.SetOrDeleteValue("DeviceSpot", "spot"));
            Assert.True(registry.SetOrDeleteValue("DeviceOnboardingCompleted", "1"));
            Assert.Equal(RegistryValueKind.String, key.Kinds["DeviceLicense"]);
            Assert.Equal(RegistryValueKind.String, key.Kinds["DeviceSpot"]);
            Assert.Equal(RegistryValueKind.DWord, key.Kinds["DeviceOnboardingCompleted"]);
            // The text 1 is stored as the integer 1 for the DWord value.
            Assert.Equal(1, key.Values["DeviceOnboardingCompleted"]);

            // Text that does not parse as a number fails for the DWord name.
            Assert.False(registry.SetOrDeleteValue("DeviceOnboardingCompleted", "yes"));
            // Names are matched case-sensitively, so the lower-case spelling is refused.
            Assert.False(registry.SetOrDeleteValue("devicelicense", "abc"));
            // Null and empty text both succeed by deleting the value instead of writing it.
            Assert.True(registry.SetOrDeleteValue("DeviceLicense", null));
            Assert.True(registry.SetOrDeleteValue("DeviceLicense", ""));
            Assert.False(key.Values.ContainsKey("DeviceLicense"));
        }

        private class Location : IAssemblyWrapper
        {
            /// <summary>
            /// Gives RegistryKeySetAndSave the executable path it asks for; resource reads always
            /// return null.
            /// </summary>
            public string ExecutingAssemblyLocation { get; set; }
            public string ReadResourceFileContent(System.Reflection.Assembly assembly, string resourceName) => null;
        }

        [Fact]
        public void RegistryKeySetAndSaveRestoresTheOriginalValueOnce()
        {
            var key = new FakeRegistryKey();
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var registry = new RegistryKeySetAndSave(key, new SystemFile(), null, null, null,
                new Location { ExecutingAssemblyLocation = Path.Combine(folder, "service.exe") }, null, null);

            key.Values["Policy"] = 5;
            registry.Set("path", "Policy", 1, "", true);
            registry.Set("path", "Policy", 2, "", true);
            // The second Set changed the live value to 2 but kept the saved original of 5, not 1,
            // so Unset restores 5.
            Assert.Equal(2, key.Values["Policy"]);
            registry.Unset("path", "Policy", 2, 0, "", true);
            Assert.Equal(5, key.Values["Policy"]);

            key.Values.Remove("Policy");
            registry.Set("path", "Policy", 1, "", true);
            // There was no value before the first Set, so Unset deletes it instead of restoring
            // one.
            registry.Unset("path", "Policy", 1, 0, "", true);
            Assert.False(key.Values.ContainsKey("Policy"));

            // A value changed by someone else since Set is left alone.
            key.Values["Policy"] = 3;
            registry.Set("path", "Policy", 1, "", true);
            key.Values["Policy"] = 7;
            // Unset was told 1 but the live value is 7, so the change made since Set stays.
            registry.Unset("path", "Policy", 1, 0, "", true);
            Assert.Equal(7, key.Values["Policy"]);
        }

        [Fact]
        public void RegistryKeySetAndSaveWithoutCreatingPathWritesOnlyWhereTheKeyExists()
        {
            var key = new FakeRegistryKey { SubKeysAbsent = true };
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var registry = new RegistryKeySetAndSave(key, new SystemFile(), new LoggedOnUser(), null, null,
                new Location { ExecutingAssemblyLocation = Path.Combine(folder, "service.exe") }, null, null);

            // With shouldCreatePath false and OpenSubKey returning null, nothing is written.
            registry.Set("Identity", "DisableAADWAM", 1, "", shouldCreatePath: false);
            Assert.Empty(key.Values);

            key.SubKeysAbsent = false;
            // Once the subkey opens, the same call writes the value.
            registry.Set("Identity", "DisableAADWAM", 1, "", shouldCreatePath: false);
            Assert.Equal(1, key.Values["DisableAADWAM"]);
        }

        private class ProfileFiles : ISystemFile
        {
            /// <summary>
            /// Only a profile's NTUSER.DAT is reported as present.
            /// </summary>
            public bool FileExists(string path) => path.EndsWith("NTUSER.DAT");
            public void Delete(string path) { }
            /// <summary>
            /// Every file read returns the text 0.
            /// </summary>
            public string ReadAllText(string path) => "0";
            public void Copy(string sourceFileName, string destFileName, bool overwrite) { }
            public void WriteToStream(string path, string text) { }
            public void SetIsReadOnly(string path, bool isReadOnly) { }
        }

        private class Commands : IProcessRunCommand
        {
            public readonly List<string> Lines = new List<string>();
            /// <summary>
            /// Keeps each command line and answers with empty output.
            /// </summary>
            public string WriteLine(string cmd, bool customEncoding = false)
            {
                Lines.Add(cmd);
                return "";
            }
        }

        /// <summary>
        /// One account, Launcher_a; profiles stay loaded for a second after the first check.
        /// </summary>
        private class Accounts : IQueryWindowsObjects
        {
            private System.Diagnostics.Stopwatch _firstCheck;
            /// <summary>
            /// Only Launcher_a resolves to a SID; any other name throws, as nobody does below.
            /// </summary>
            public string GetSidByUserName(string userName) => userName == "Launcher_a" ? "S-1-5-21-7" : throw new InvalidOperationException("No such account");
            public string GetUserNameBySid(string sid) => null;
            public bool IsProfileLoaded(string userName) => (_firstCheck ??= System.Diagnostics.Stopwatch.StartNew()).ElapsedMilliseconds < 1000;
            public string SystemVersion() => null;
            public int SystemBuildNumber() => 0;
        }

        [Fact]
        public void RegistryKeySetAndSaveWritesEachUsersOwnHive()
        {
            var key = new FakeRegistryKey();
            var commands = new Commands();
            var user = new LoggedOnUser();
            var registry = new RegistryKeySetAndSave(key, new ProfileFiles(), user, commands, new Accounts(),
                new Location { ExecutingAssemblyLocation = "service.exe" }, null, null);

            // A named user's hive is loaded for each call, as each call unloads it.
            registry.Set("Policies", "NoRun", 1, "Launcher_a");
            registry.Unset("Policies", "NoRun", 1, 0, "Launcher_a");
            // Each of the two calls emits a load and an unload, giving four lines; the last two
            // are the Unset's pair for S-1-5-21-7.
            Assert.Equal(4, commands.Lines.Count);
            Assert.StartsWith(@"REG LOAD HKU\S-1-5-21-7 ", commands.Lines[2]);
            Assert.Equal(@"REG UNLOAD HKU\S-1-5-21-7", commands.Lines[3]);

            // An unknown user's policy is written nowhere.
            commands.Lines.Clear();
            key.Values.Clear();
            // GetSidByUserName throws for nobody, and the call writes no value and runs no
            // command.
            registry.Set("Policies", "NoRun", 1, "nobody");
            Assert.Empty(key.Values);
            Assert.Empty(commands.Lines);

            // The interactive user is looked up again after another one logs on.
            registry.Set("Policies", "NoRun", 1, "");
            user.Sid = "S-1-5-21-2";
            registry.Set("Policies", "NoRun", 1, "");
            // The last command names S-1-5-21-2, the SID set just before, and not the S-1-5-21-1
            // of the earlier call.
            Assert.Equal(@"REG UNLOAD HKU\S-1-5-21-2", commands.Lines.Last());
        }

        [Fact]
        public void KeyMapperBuildsTheScancodeMap()
        {
            var mapper = new KeyMapper();
            // The empty map is 16 bytes. Each mapping adds four bytes and raises the little-endian
            // number at offset 8 by one, so two mappings give 24 bytes and the number 3.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0 }, mapper.GetRegistryEntryBytes());

            Assert.True(mapper.Add(KeyMapper.Key.WinLeft, KeyMapper.Key.Disable));
            Assert.True(mapper.Add(KeyMapper.Key.CtrlRight, KeyMapper.Key.AltLeft));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 3, 0, 0, 0, 0x00, 0x00, 0x5b, 0xe0, 0x38, 0x00, 0x1d, 0xe0, 0, 0, 0, 0 },
                mapper.GetRegistryEntryBytes());
            // WinLeft is already mapped, so mapping it again is refused.
            Assert.Throws<ArgumentException>(() => mapper.Add(KeyMapper.Key.WinLeft, KeyMapper.Key.AltLeft));
        }

        [Fact]
        public void IOUsersFileSavesLoadsAndRemovesUsers()
        {
            var file = Path.GetTempFileName();
            // The temp file is deleted so the first load finds no file and returns an empty list.
            File.Delete(file);
            var users = new IOUsersFile();

            Assert.Empty(users.LoadUsersFromFile(file));
            users.SaveUserToFile("Launcher_a", file);
            users.SaveUserToFile("Launcher_b", file);
            // Users come back in the order they were saved.
            Assert.Equal(new[] { "Launcher_a", "Launcher_b" }, users.LoadUsersFromFile(file));

            users.RemoveUserFromFile("Launcher_a", file);
            Assert.Equal(new[] { "Launcher_b" }, users.LoadUsersFromFile(file));

            // A file that cannot be read is not rewritten with what was read.
            users.RemoveUserFromFile("Launcher_b", file, reader: new UnreadableFile());
            // The fake reader throws at its first end-of-file check, and the later load still
            // lists Launcher_b, the file's content before the call.
            Assert.Equal(new[] { "Launcher_b" }, users.LoadUsersFromFile(file));
            File.Delete(file);
        }

        private class UnreadableFile : IStreamReader
        {
            public bool EndOfStream() => throw new IOException("The file is in use by another process.");
            public string ReadLine() => null;
            public void Dispose() { }
        }

        private class Profiles : IWinUserProfile, IAccessControl
        {
            public string Folder;
            /// <summary>
            /// The test creates the profile folders under Folder, a scratch directory of its own.
            /// </summary>
            public string GetAllUsersFolder() => Folder;
            public bool CreateUserProfile(string username) => true;
            public bool DeleteUserProfile(string username) => true;
            public void AllowFullControl(DirectoryInfo dir) { }
        }

        /// <summary>
        /// Local accounts by name.
        /// </summary>
        private class LocalAccounts : IDirectoryEntry, IDirectoryEntries
        {
            private string _name;
            public IDirectoryEntries GetChildren() => this;
            public object Invoke(string methodName, params object[] args) => null;
            public void CommitChanges() { }
            public string GetPath() => _name;
            /// <summary>
            /// Add and Find both return a new entry whose path is the requested name.
            /// </summary>
            public IDirectoryEntry Add(string name, string schemaClassName) => new LocalAccounts { _name = name };
            public IDirectoryEntry Find(string name, string schemaClassName) => new LocalAccounts { _name = name };
            public void Remove(IDirectoryEntry entry) { }
        }

        [Fact]
        public void WindowsTempUserDeletesItsUsersOneAfterAnother()
        {
            var profiles = new Profiles { Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) };
            foreach (var name in new[] { "Launcher_a", "Launcher_b", "john" }) Directory.CreateDirectory(Path.Combine(profiles.Folder, name));
            // The users file next to the service assembly is deleted first and again in finally,
            // so names from an earlier run cannot leak in.
            string data = Path.GetDirectoryName(typeof(WindowsTempUser).Assembly.Location) + "\\data";
            File.Delete(data);
            var registry = new RegistryKeySetAndSave(new FakeRegistryKey(), null, null, null, null, new Location { ExecutingAssemblyLocation = "service.exe" }, null, null);
            try
            {
                var users = new WindowsTempUser(profiles, registry, profiles, new ActiveDirectoryUsers(new LocalAccounts()),
                    new DirectoryAdapter(), new IOUsersFile(), new WinUserAdapter(), new Accounts(), new Spot.Common.Utils());
                // Built from the profile folders, the list holds Launcher_a and Launcher_b but not
                // john.
                Assert.Equal(new[] { "Launcher_a", "Launcher_b" }, users.CreatedUsers.OrderBy(name => name));

                users.DeleteLastUsers();
                Assert.Empty(users.CreatedUsers);
                // Deleting the users also empties the users file.
                Assert.Empty(new IOUsersFile().LoadUsersFromFile(data));
            }
            finally
            {
                File.Delete(data);
                Directory.Delete(profiles.Folder, true);
            }
        }

        private class LoggedOnUser : IImpersonation
        {
            /// <summary>
            /// A MemoryStream serves as a disposable that does nothing when the impersonation ends.
            /// </summary>
            public IDisposable ImpersonateCurrentUser() => new MemoryStream();
            /// <summary>
            /// Mutable so a test can simulate another user logging on.
            /// </summary>
            public string Sid = "S-1-5-21-1";
            public string GetCurrentSid() => Sid;
            public string GetCurrentName() => @"KIOSK\user";
        }

        private class Processes : ISystemProcesses
        {
            /// <summary>
            /// KioskStarter runs for this many checks, then stops.
            /// </summary>
            public int KioskStarterChecks;
            public void Start(string file) { }
            public void Start(string file, string args) { }
            public void Start(System.Diagnostics.ProcessStartInfo startInfo) { }
            public ISystemProcess[] GetProcessesByName(string processName) =>
                processName == "KioskStarter" && KioskStarterChecks-- > 0 ? new ISystemProcess[] { new SystemProcess(System.Diagnostics.Process.GetCurrentProcess()) } : new ISystemProcess[0];
            public ISystemProcess[] GetProcesses() => new ISystemProcess[0];
            public int Id(ISystemProcess process) => 0;
            public string GetCurrentUser() => null;
            public string GetProcessOwner(int pid) => null;
            public void RebootSystem() { }
        }

        private class Kiosk : IKiosk
        {
            public int Disabled;
            /// <summary>
            /// Counts how many times kiosk mode is turned off.
            /// </summary>
            public void DisableKioskMode(string userName, string appName) => Disabled++;
        }

        [Fact]
        public void KioskStarterCheckerLeavesKioskModeAfterTheAbsenceThreshold()
        {
            // The timer settings are static, so they are saved here and restored in finally, which
            // keeps other tests unaffected.
            int interval = KioskStarterChecker.TimerIntervalMs, lastSeen = KioskStarterChecker.LastTimeSeenMaxSeconds;
            KioskStarterChecker.TimerIntervalMs = 100;
            KioskStarterChecker.LastTimeSeenMaxSeconds = 1;
            try
            {
                var key = new FakeRegistryKey();
                // The shell points at KioskStarter, giving the checker a value that it removes on
                // leaving kiosk mode.
                key.Values["Shell"] = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\GartaNexTechnologies\\Launcher\\KioskStarter.exe";
                var processes = new Processes { KioskStarterChecks = 3 };
                var kiosk = new Kiosk();
                var checker = new KioskStarterChecker(new LoggedOnUser(), key, processes, kiosk, new SystemFile());
                var ticks = new List<bool>();
                var done = new ManualResetEventSlim();
                checker.TimerElapsedProcessed += (sender, restarted) =>
                {
                    // Events come from the timer thread, so the list is locked while it is
                    // written.
                    lock (ticks)
                    {
                        ticks.Add(restarted);
                        // The first tick that reports false ends the wait.
                        if (!restarted) done.Set();
                    }
                };

                checker.Start();
                Assert.True(done.Wait(10000));
                checker.Stop();

                // Three ticks with KioskStarter running, then ten without it (1 s over 100 ms).
                Assert.Equal(13, ticks.Count);
                // Kiosk mode is turned off exactly once, and the Shell value is gone.
                Assert.Equal(1, kiosk.Disabled);
                Assert.False(key.Values.ContainsKey("Shell"));
            }
            finally
            {
                KioskStarterChecker.TimerIntervalMs = interval;
                KioskStarterChecker.LastTimeSeenMaxSeconds = lastSeen;
            }
        }
    }
}

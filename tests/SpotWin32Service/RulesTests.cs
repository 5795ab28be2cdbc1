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

            Assert.True(registry.SetOrDeleteValue("DeviceLicense", "abc"));
            Assert.True(registry.SetOrDeleteValue("DeviceSpot", "spot"));
            Assert.True(registry.SetOrDeleteValue("DeviceOnboardingCompleted", "1"));
            Assert.Equal(RegistryValueKind.String, key.Kinds["DeviceLicense"]);
            Assert.Equal(RegistryValueKind.String, key.Kinds["DeviceSpot"]);
            Assert.Equal(RegistryValueKind.DWord, key.Kinds["DeviceOnboardingCompleted"]);
            Assert.Equal(1, key.Values["DeviceOnboardingCompleted"]);

            Assert.False(registry.SetOrDeleteValue("DeviceOnboardingCompleted", "yes"));
            Assert.False(registry.SetOrDeleteValue("devicelicense", "abc"));
            Assert.True(registry.SetOrDeleteValue("DeviceLicense", null));
            Assert.True(registry.SetOrDeleteValue("DeviceLicense", ""));
            Assert.False(key.Values.ContainsKey("DeviceLicense"));
        }

        private class Location : IAssemblyWrapper
        {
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
            Assert.Equal(2, key.Values["Policy"]);
            registry.Unset("path", "Policy", 2, 0, "", true);
            Assert.Equal(5, key.Values["Policy"]);

            key.Values.Remove("Policy");
            registry.Set("path", "Policy", 1, "", true);
            registry.Unset("path", "Policy", 1, 0, "", true);
            Assert.False(key.Values.ContainsKey("Policy"));

            // A value changed by someone else since Set is left alone.
            key.Values["Policy"] = 3;
            registry.Set("path", "Policy", 1, "", true);
            key.Values["Policy"] = 7;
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

            registry.Set("Identity", "DisableAADWAM", 1, "", shouldCreatePath: false);
            Assert.Empty(key.Values);

            key.SubKeysAbsent = false;
            registry.Set("Identity", "DisableAADWAM", 1, "", shouldCreatePath: false);
            Assert.Equal(1, key.Values["DisableAADWAM"]);
        }

        [Fact]
        public void KeyMapperBuildsTheScancodeMap()
        {
            var mapper = new KeyMapper();
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0 }, mapper.GetRegistryEntryBytes());

            Assert.True(mapper.Add(KeyMapper.Key.WinLeft, KeyMapper.Key.Disable));
            Assert.True(mapper.Add(KeyMapper.Key.CtrlRight, KeyMapper.Key.AltLeft));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 3, 0, 0, 0, 0x00, 0x00, 0x5b, 0xe0, 0x38, 0x00, 0x1d, 0xe0, 0, 0, 0, 0 },
                mapper.GetRegistryEntryBytes());
            Assert.Throws<ArgumentException>(() => mapper.Add(KeyMapper.Key.WinLeft, KeyMapper.Key.AltLeft));
        }

        [Fact]
        public void IOUsersFileSavesLoadsAndRemovesUsers()
        {
            var file = Path.GetTempFileName();
            File.Delete(file);
            var users = new IOUsersFile();

            Assert.Empty(users.LoadUsersFromFile(file));
            users.SaveUserToFile("Launcher_a", file);
            users.SaveUserToFile("Launcher_b", file);
            Assert.Equal(new[] { "Launcher_a", "Launcher_b" }, users.LoadUsersFromFile(file));

            users.RemoveUserFromFile("Launcher_a", file);
            Assert.Equal(new[] { "Launcher_b" }, users.LoadUsersFromFile(file));
            File.Delete(file);
        }

        private class LoggedOnUser : IImpersonation
        {
            public IDisposable ImpersonateCurrentUser() => new MemoryStream();
            public string GetCurrentSid() => "S-1-5-21-1";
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
            public void DisableKioskMode(string userName, string appName) => Disabled++;
        }

        [Fact]
        public void KioskStarterCheckerLeavesKioskModeAfterTheAbsenceThreshold()
        {
            int interval = KioskStarterChecker.TimerIntervalMs, lastSeen = KioskStarterChecker.LastTimeSeenMaxSeconds;
            KioskStarterChecker.TimerIntervalMs = 100;
            KioskStarterChecker.LastTimeSeenMaxSeconds = 1;
            try
            {
                var key = new FakeRegistryKey();
                key.Values["Shell"] = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\GartaNexTechnologies\\Launcher\\KioskStarter.exe";
                var processes = new Processes { KioskStarterChecks = 3 };
                var kiosk = new Kiosk();
                var checker = new KioskStarterChecker(new LoggedOnUser(), key, processes, kiosk, new SystemFile());
                var ticks = new List<bool>();
                var done = new ManualResetEventSlim();
                checker.TimerElapsedProcessed += (sender, restarted) =>
                {
                    lock (ticks)
                    {
                        ticks.Add(restarted);
                        if (!restarted) done.Set();
                    }
                };

                checker.Start();
                Assert.True(done.Wait(10000));
                checker.Stop();

                // Three ticks with KioskStarter running, then ten without it (1 s over 100 ms).
                Assert.Equal(13, ticks.Count);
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

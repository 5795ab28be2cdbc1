/*
 * Drives each launcher-service command end to end through the shared ServiceFixture: a test
 * prepares files, folders or registry values, sends a payload of '$'-separated fields with a
 * command code, then checks the answer's status and the effect on disk or in the registry. Each
 * test gets its own temp folder, made in the constructor and deleted in Dispose. Registry checks
 * read HKEY_LOCAL_MACHINE directly, under the fixture's launcher key or the policy keys the
 * commands touch.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Spot.Sockets;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// Joining the "service" collection hands the class the one ServiceFixture instance and keeps
    /// its tests from running in parallel with each other.
    /// </summary>
    [Collection("service")]
    public class ServiceCommandsTests : IDisposable
    {
        private readonly ServiceFixture _service;
        /// <summary>
        /// xUnit builds a new instance per test, so the Guid suffix gives every test an empty
        /// folder of its own.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "spot-service-" + Guid.NewGuid());

        public ServiceCommandsTests(ServiceFixture service)
        {
            _service = service;
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // The Exists check covers tests that delete the folder themselves, as
            // BadPayloadsAnswerErrorAndTheServiceKeepsServing does through REMOVE_FOLDER.
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Parent folders are created so names like "sub/deeper/b.txt" work, and the file's content
        /// is its own name so a copy can be verified by reading it back.
        /// </summary>
        private string MakeFile(string name)
        {
            string path = Path.Combine(_folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, name);
            return path;
        }

        /// <summary>
        /// Yields null when either the key or the value is absent, which the deletion checks rely
        /// on.
        /// </summary>
        private static object LauncherValue(string name) => Registry.LocalMachine.OpenSubKey(ServiceFixture.LauncherKey)?.GetValue(name);

        /// <summary>
        /// Only the Status field of the answer is compared; Content is ignored.
        /// </summary>
        private void AssertAnswer(string status, LauncherServiceCmd cmd, string payload)
        {
            Assert.Equal(status, _service.Send(cmd, payload).Status);
        }

        [Fact]
        public void CopyFile()
        {
            string source = MakeFile("a.txt");
            // The first field names the command, then the source path and the destination path.
            AssertAnswer("ok", LauncherServiceCmd.COPY_FILE, $"CopyFile${source}${_folder}/b.txt");
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(_folder, "b.txt")));
            AssertAnswer("error", LauncherServiceCmd.COPY_FILE, $"CopyFile${_folder}/missing${_folder}/c.txt");
        }

        [Fact]
        public void RemoveFile()
        {
            string file = MakeFile("a.txt");
            // Marking the file read-only checks that removal still succeeds on such a file.
            new FileInfo(file).IsReadOnly = true;
            AssertAnswer("ok", LauncherServiceCmd.REMOVE_FILE, $"RemoveFile${file}");
            Assert.False(File.Exists(file));
            AssertAnswer("error", LauncherServiceCmd.REMOVE_FILE, $"RemoveFile${_folder}/missing/a.txt");
        }

        [Fact]
        public void RemoveFilesByPattern()
        {
            MakeFile("a.log");
            MakeFile("b.log");
            string kept = MakeFile("c.txt");
            // The fields are the folder and then a search pattern; only the two .log files should
            // go, leaving exactly the .txt file.
            AssertAnswer("ok", LauncherServiceCmd.REMOVE_FILES, $"RemoveFiles${_folder}$*.log");
            Assert.Equal(new[] { kept }, Directory.GetFiles(_folder));
            AssertAnswer("error", LauncherServiceCmd.REMOVE_FILES, $"RemoveFiles${_folder}/missing$*.log");
        }

        [Fact]
        public void RemoveFolder()
        {
            MakeFile("sub/a.txt");
            // The last field is a flag: with False the non-empty folder is refused, with True it
            // is removed with its contents.
            AssertAnswer("error", LauncherServiceCmd.REMOVE_FOLDER, $"RemoveFolder${_folder}/sub$False");
            AssertAnswer("ok", LauncherServiceCmd.REMOVE_FOLDER, $"RemoveFolder${_folder}/sub$True");
            Assert.False(Directory.Exists(Path.Combine(_folder, "sub")));
        }

        [Fact]
        public void EmptyFolder()
        {
            MakeFile("a.txt");
            MakeFile("sub/deeper/b.txt");
            AssertAnswer("ok", LauncherServiceCmd.EMPTY_FOLDER, $"EmptyFolder${_folder}");
            Assert.True(Directory.Exists(_folder));
            Assert.Empty(Directory.GetFileSystemEntries(_folder));
            AssertAnswer("error", LauncherServiceCmd.EMPTY_FOLDER, $"EmptyFolder${_folder}/missing");
        }

        [Fact]
        public void SetDeviceLicensingValue()
        {
            // Only the first '$' splits name from value, so the stored value is "12$34".
            AssertAnswer("ok", LauncherServiceCmd.SET_DEVICE_LICENSING_VALUE, "DevicePin$12$34");
            Assert.Equal("12$34", LauncherValue("DevicePin"));
            AssertAnswer("ok", LauncherServiceCmd.SET_DEVICE_LICENSING_VALUE, "DeviceOnboardingCompleted$1");
            // This name comes back as the integer 1, not the string "1".
            Assert.Equal(1, LauncherValue("DeviceOnboardingCompleted"));
            // An empty value deletes the registry value.
            AssertAnswer("ok", LauncherServiceCmd.SET_DEVICE_LICENSING_VALUE, "DevicePin$");
            Assert.Null(LauncherValue("DevicePin"));
            // A name the command does not accept answers error.
            AssertAnswer("error", LauncherServiceCmd.SET_DEVICE_LICENSING_VALUE, "ListenPort$1");
        }

        [Fact]
        public void SetAndRestoreSideloadMode()
        {
            const string appx = @"SOFTWARE\Policies\Microsoft\Windows\Appx";
            // Presetting 0 gives the restore step a known value to return to.
            Registry.LocalMachine.CreateSubKey(appx).SetValue("AllowAllTrustedApps", 0);

            AssertAnswer("ok", LauncherServiceCmd.SET_SIDELOADMODE, "SetSideloadMode");
            Assert.Equal(1, Registry.LocalMachine.OpenSubKey(appx).GetValue("AllowAllTrustedApps"));
            AssertAnswer("ok", LauncherServiceCmd.RESTORE_SIDELOADMODE, "RestoreSideloadMode");
            Assert.Equal(0, Registry.LocalMachine.OpenSubKey(appx).GetValue("AllowAllTrustedApps"));
            // A first field that does not match the command answers error.
            AssertAnswer("error", LauncherServiceCmd.SET_SIDELOADMODE, "Other");
        }

        [Fact]
        public void KeepAliveLocksAndUnlocksTheMachine()
        {
            const string explorer = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
            const string edgeUi = @"SOFTWARE\Policies\Microsoft\Windows\EdgeUI";
            const string keyboard = @"System\CurrentControlSet\Control\Keyboard Layout";
            // Keys stay open: closing one handle makes Mono's registry drop the key under the
            // service's own open handle.
            Registry.LocalMachine.CreateSubKey(explorer).SetValue("NoDriveTypeAutoRun", 145);
            // Passing false means no exception if the value is absent; starting without it lets
            // the unlock check expect null again.
            Registry.LocalMachine.CreateSubKey(edgeUi).DeleteValue("AllowEdgeSwipe", false);

            // The answer's status rests on the last step, the old startup shortcut under the
            // Windows system drive, which Mono doesn't have; the lockdowns come before it.
            _service.Send(LauncherServiceCmd.KEEP_ALIVE, "KeepAlive$True$user$Launcher$False");
            // Each of the three lockdowns is checked by the exact value it leaves in the registry.
            Assert.Equal(36, ((byte[])Registry.LocalMachine.OpenSubKey(keyboard).GetValue("Scancode Map")).Length);
            Assert.Equal(181, Registry.LocalMachine.OpenSubKey(explorer).GetValue("NoDriveTypeAutoRun"));
            Assert.Equal(0, Registry.LocalMachine.OpenSubKey(edgeUi).GetValue("AllowEdgeSwipe"));

            // With False in the second field, each value must be back to what it was before
            // locking.
            _service.Send(LauncherServiceCmd.KEEP_ALIVE, "KeepAlive$False$user$Launcher$False");
            Assert.Null(Registry.LocalMachine.OpenSubKey(keyboard).GetValue("Scancode Map"));
            Assert.Equal(145, Registry.LocalMachine.OpenSubKey(explorer).GetValue("NoDriveTypeAutoRun"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(edgeUi).GetValue("AllowEdgeSwipe"));

            // A payload with too few fields answers error.
            AssertAnswer("error", LauncherServiceCmd.KEEP_ALIVE, "KeepAlive$True$user");
        }

        /// <summary>
        /// Mono has no Windows folder, so the service runs System32/cmd.exe from the working folder:
        /// a script there prints what powercfg /requests would.
        /// </summary>
        [Theory]
        [InlineData("DISPLAY:\n[PROCESS] \\Device\\HarddiskVolume3\\App\\app.exe\nVideo Wake Lock\n\nSYSTEM:\nNone.\n", "True")]
        [InlineData("DISPLAY:\nNone.\n\nSYSTEM:\n[PROCESS] \\Device\\App\\app.exe\n", "False")]
        [InlineData("DISPLAY:\n[DRIVER] Realtek Audio\nStream in use\n", "False")]
        public void CheckPowerCfgRequestsFindsADisplayRequestOfAProcess(string powercfgOutput, string held)
        {
            string system32 = Path.Combine(Environment.CurrentDirectory, "System32");
            string cmd = Path.Combine(system32, "cmd.exe");
            Directory.CreateDirectory(system32);
            // The fake cmd.exe is a shell script whose printf prints the given text; the text sits
            // inside single quotes, so it must contain none itself.
            File.WriteAllText(cmd, "#!/bin/sh\nprintf '" + powercfgOutput + "'\n");
            // Waiting for chmod ensures the script is executable before the command is sent.
            Process.Start("chmod", "+x " + cmd).WaitForExit();
            try
            {
                var answer = _service.Send(LauncherServiceCmd.CHECK_POWERCFG_REQUESTS, "CheckPowerCfg");
                Assert.Equal("ok", answer.Status);
                // Per the three rows, "True" only for a [PROCESS] entry under DISPLAY; a process
                // under SYSTEM or a driver under DISPLAY gives "False".
                Assert.Equal(held, answer.Content);
            }
            finally
            {
                // Removed in finally so a failed assertion leaves no fake cmd.exe for later tests.
                Directory.Delete(system32, true);
            }
        }

        [Fact]
        public void UpdateStartsTheInstallerAndLetsItRunToTheEnd()
        {
            string installer = Path.Combine(_folder, "installer.sh");
            string done = Path.Combine(_folder, "done");
            // More output than a pipe holds, then a mark that it ran to the end.
            File.WriteAllText(installer, "#!/bin/sh\nhead -c 100000 /dev/zero\ntouch '" + done + "'\n");
            Process.Start("chmod", "+x " + installer).WaitForExit();

            // The ok answer can arrive before the installer ends, so the loop below waits for its
            // mark.
            AssertAnswer("ok", LauncherServiceCmd.UPDATE_LAUNCHER_SERVICE, $"UpdateService${installer}");
            // Polls at most 100 times at 100 ms, about ten seconds in all.
            for (int i = 0; i < 100 && !File.Exists(done); i++) System.Threading.Thread.Sleep(100);
            Assert.True(File.Exists(done));
        }

        [Fact]
        public void BadPayloadsAnswerErrorAndTheServiceKeepsServing()
        {
            // Raw bytes that were never TEA-encrypted go through the byte[] overload and must
            // answer error.
            Assert.Equal("error", _service.Send(LauncherServiceCmd.COPY_FILE, new byte[] { 1, 2, 3, 4, 5 }).Status);
            AssertAnswer("error", LauncherServiceCmd.COPY_FILE, "CopyFile");
            // "maybe" is not a valid flag; the next line shows the service still serves, and it
            // removes the whole temp folder.
            AssertAnswer("error", LauncherServiceCmd.REMOVE_FOLDER, $"RemoveFolder${_folder}$maybe");
            AssertAnswer("ok", LauncherServiceCmd.REMOVE_FOLDER, $"RemoveFolder${_folder}$True");
        }

        /// <summary>
        /// These end in Windows itself; here that call fails and the answer is what the code makes
        /// of the failure.
        /// </summary>
        [Theory]
        [InlineData(LauncherServiceCmd.CREATE_USER, "CreateUser$Launcher_test$secret", "error")]
        [InlineData(LauncherServiceCmd.DELETE_USER, "DeleteUser$Launcher_test", "ok")]
        [InlineData(LauncherServiceCmd.CLEAR_APP, "ClearApp$GartaNex.Launcher", "error")]
        [InlineData(LauncherServiceCmd.REBOOT, "Reboot", "error")]
        [InlineData(LauncherServiceCmd.ENABLE_ADMIN, "EnableAdmin$$True", "ok")]
        [InlineData(LauncherServiceCmd.SET_LOW_INTEGRITY, "LowIntegrity$/tmp/folder", "error")]
        [InlineData(LauncherServiceCmd.UPDATE_LAUNCHER_SERVICE, "UpdateService$/tmp/missing-installer.exe", "error")]
        [InlineData(LauncherServiceCmd.PROVISION_PACKAGE, "/tmp/missing.msix$1.2.3.4", "error")]
        [InlineData(LauncherServiceCmd.ENSURE_BONJOUR_SERVICE, "EnsureBonjour", "error")]
        public void WindowsOnlyCommandsAnswerAndTheServiceKeepsServing(LauncherServiceCmd cmd, string payload, string status)
        {
            // PROVISION_PACKAGE's payload starts with the package path rather than a command name;
            // DELETE_USER and ENABLE_ADMIN are expected to answer ok.
            AssertAnswer(status, cmd, payload);
            // A command that answers ok here shows the service still responds after each row's
            // command.
            AssertAnswer("ok", LauncherServiceCmd.CHECK_POWERCFG_REQUESTS, "CheckPowerCfg");
        }

        [Fact]
        public void ExportEventLogsAnswersErrorWhereThereIsNoEventLog()
        {
            // Both a numeric and a non-numeric last field are expected to answer error here.
            AssertAnswer("error", LauncherServiceCmd.EXPORT_EVENT_LOGS, $"ExportLogs${_folder}/logs$2");
            AssertAnswer("error", LauncherServiceCmd.EXPORT_EVENT_LOGS, $"ExportLogs${_folder}/logs$two");
        }
    }
}

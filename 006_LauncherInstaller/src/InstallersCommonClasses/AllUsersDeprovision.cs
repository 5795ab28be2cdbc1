/*
 * Uninstalls the launcher machine-wide. A PowerShell script removes the provisioned AppX package
 * and every user's installed copy. Then the shared settings folders, the shared .lsf files, the
 * device licensing registry values and each profile's leftover package data folders are cleaned
 * up. Every cleanup step runs through SafeCleanup, so a failure is logged and folded into the exit
 * code instead of stopping later steps. The provisioned version and the all-users flag are cleared
 * in the registry only when package removal and all cleanups succeed. The PowerShell runner is
 * injectable, so the script can be exercised without starting a process.
 */
using Microsoft.Win32;
using System;
using System.Text;

namespace InstallersCommonClasses
{
    internal static class AllUsersDeprovision
    {
        private const string LauncherPackageName = "GartaNex.Launcher";
        private const string HomeButtonSubfolder = "LauncherHomeButton";
        private const string ToastNotificationSubfolder = "LauncherToastNotification";

        /// <summary>
        /// Binds the script runner to RunEncodedPowerShell, passing the same log callback to it.
        /// </summary>
        public static bool RemoveProvisionedPackageForAllUsers(string packageName, Action<string, bool> log)
        {
            return RemoveProvisionedPackageForAllUsers(packageName, log, (script) => RunEncodedPowerShell(script, log));
        }

        /// <summary>
        /// The script tries two removals in separate try blocks, so a failure in the first still
        /// lets the second run. Either failure sets $failed and makes the script exit with 1.
        /// Returns true only when the runner reports exit code 0.
        /// </summary>
        internal static bool RemoveProvisionedPackageForAllUsers(string packageName, Action<string, bool> log, Func<string, int> runPowerShellScript)
        {
            // Single quotes are doubled because the name is embedded in single-quoted PowerShell
            // literals; for example O'Brien becomes O''Brien. A null name becomes an empty
            // literal.
            string quotedPackageName = (packageName ?? string.Empty).Replace("'", "''");
            string script = $"$failed = $false{Environment.NewLine}" +
                $"try {{{Environment.NewLine}" +
                $"  $prov = Get-AppxProvisionedPackage -Online | Where-Object {{ $_.DisplayName -eq '{quotedPackageName}' }}{Environment.NewLine}" +
                $"  if ($prov) {{ Remove-AppxProvisionedPackage -Online -PackageName $prov.PackageName -ErrorAction Stop | Out-Null }}{Environment.NewLine}" +
                $"}} catch {{ Write-Output $_; $failed = $true }}{Environment.NewLine}" +
                $"try {{{Environment.NewLine}" +
                $"  $pkgs = Get-AppxPackage -AllUsers -Name '{quotedPackageName}'{Environment.NewLine}" +
                $"  foreach ($p in $pkgs) {{ Remove-AppxPackage -Package $p.PackageFullName -AllUsers -ErrorAction Stop }}{Environment.NewLine}" +
                $"}} catch {{ Write-Output $_; $failed = $true }}{Environment.NewLine}" +
                $"if ($failed) {{ exit 1 }} else {{ exit 0 }}";

            return runPowerShellScript(script) == 0;
        }

        /// <summary>
        /// Returns 0 only when every step succeeded, otherwise 1. All file and registry cleanups
        /// run whatever happened before them; only the final registry markers depend on earlier
        /// success.
        /// </summary>
        internal static int RunAllUsersUninstall(ISystemRegistry systemRegistry, Action<string, bool> log, string sharedSettingsPath, Func<string, int> runPowerShellScript)
        {
            int exitCode = 0;

            // A failed package removal marks the run as failed, but the cleanups below still run.
            var provisionedPackageRemoved = RemoveProvisionedPackageForAllUsers(LauncherPackageName, log, runPowerShellScript);
            if (!provisionedPackageRemoved)
            {
                exitCode = 1;
            }

            // Each SafeCleanup returns 0 or 1, so OR-ing keeps any failure; for example 0 | 1 | 0
            // gives 1.
            exitCode |= SafeCleanup(() => DeleteDirectoryIfExists(System.IO.Path.Combine(sharedSettingsPath, HomeButtonSubfolder)), log);
            exitCode |= SafeCleanup(() => DeleteDirectoryIfExists(System.IO.Path.Combine(sharedSettingsPath, ToastNotificationSubfolder)), log);
            exitCode |= SafeCleanup(() => DeleteSharedLsfFiles(sharedSettingsPath), log);
            exitCode |= SafeCleanup(() => new DeviceLicenseRegistryCleanup(systemRegistry).DeleteDeviceLicensingValues(), log);
            exitCode |= SafeCleanup(() => new OrphanedPackageDataCleanup(systemRegistry).DeleteOrphanedPackageDataByName(LauncherPackageName), log);

            // The markers are cleared only after a fully successful removal, so
            // IsInstalledForAllUsers keeps reporting the all-users install when anything was left
            // behind.
            if (provisionedPackageRemoved && exitCode == 0)
            {
                var allUsersRegistry = new AllUsersInstallRegistry(systemRegistry);
                int registryCleanupExitCode = SafeCleanup(() => allUsersRegistry.ClearProvisionedVersion(), log);
                exitCode |= registryCleanupExitCode;

                // The all-users flag is reset only if the provisioned version was cleared, which
                // keeps the two values consistent.
                if (registryCleanupExitCode == 0)
                {
                    exitCode |= SafeCleanup(() => allUsersRegistry.SetInstalledForAllUsers(false), log);
                }
            }

            // Normalizes the result; with OR-ed 0/1 values, exitCode can only be 0 or 1 here.
            return exitCode == 0 ? 0 : 1;
        }

        /// <summary>
        /// Deletes the .lsf files in the shared state folder; the folder is never deleted, so its ACL survives.
        /// </summary>
        private static void DeleteSharedLsfFiles(string sharedPath)
        {
            // A missing shared folder counts as success.
            if (!System.IO.Directory.Exists(sharedPath)) return;
            foreach (string file in System.IO.Directory.GetFiles(sharedPath, "*.lsf"))
            {
                var fileInfo = new System.IO.FileInfo(file);
                // Read-only files are made writable first, because File.Delete refuses to delete
                // read-only files.
                if (fileInfo.IsReadOnly) fileInfo.IsReadOnly = false;
                System.IO.File.Delete(file);
            }
        }

        private static void DeleteDirectoryIfExists(string path)
        {
            if (System.IO.Directory.Exists(path))
            {
                System.IO.Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Runs one cleanup action and maps success to 0 and any exception to 1, so callers can OR
        /// the results. Failures are logged as errors with their message and stack trace.
        /// </summary>
        private static int SafeCleanup(Action cleanup, Action<string, bool> log)
        {
            try
            {
                cleanup();
                return 0;
            }
            catch (Exception ex)
            {
                log($"AllUsersDeprovision cleanup step failed, error message: {ex.Message}", true);
                log($"Full Stacktrace: {ex.StackTrace}", true);
                return 1;
            }
        }

        /// <summary>
        /// Runs the script with Windows PowerShell from the system directory and returns its exit
        /// code. Captured output is logged only when the exit code is nonzero.
        /// </summary>
        internal static int RunEncodedPowerShell(string script, Action<string, bool> log)
        {
            const string powerShellOptions = "-NoProfile -ExecutionPolicy Bypass -EncodedCommand ";

            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the multi-line script needs no command-line quoting.
            var encodedScript = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            var arguments = powerShellOptions + encodedScript;
            // Uses the full path, so powershell.exe is not resolved through PATH.
            var powerShellPath = System.IO.Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
            var powerShell = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = powerShellPath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            try
            {
                // Process.Start can return null; throwing here still runs the finally block.
                if (powerShell == null)
                {
                    throw new InvalidOperationException($"Failed to start PowerShell at '{powerShellPath}'.");
                }

                var stdout = new StringBuilder();
                var stderr = new StringBuilder();
                // Both streams are read asynchronously, so a full redirected pipe cannot block the
                // child while this thread waits for it to exit.
                powerShell.OutputDataReceived += (_, e) => { if (e.Data != null) { stdout.AppendLine(e.Data); } };
                powerShell.ErrorDataReceived += (_, e) => { if (e.Data != null) { stderr.AppendLine(e.Data); } };
                powerShell.BeginOutputReadLine();
                powerShell.BeginErrorReadLine();

                // The parameterless WaitForExit also waits for the asynchronous readers to reach
                // end of stream, so both builders are complete before they are logged.
                powerShell.WaitForExit();
                if (powerShell.ExitCode != 0)
                {
                    log($"PowerShell deprovision exited with code {powerShell.ExitCode}.", true);
                    if (stdout.Length > 0) { log($"PowerShell stdout: {stdout}", true); }
                    if (stderr.Length > 0) { log($"PowerShell stderr: {stderr}", true); }
                }
                return powerShell.ExitCode;
            }
            finally
            {
                powerShell?.Dispose();
            }
        }
    }
}

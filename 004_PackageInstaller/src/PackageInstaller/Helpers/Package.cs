/*
 * Installs, removes, provisions and deprovisions the launcher package embedded in this assembly,
 * and reads the bundled version and installed family name. The cmdlet operations build a
 * PowerShell command and run it on a thread-pool task through RunCmdlet, which turns a nonzero
 * exit into an exception. Install and provision read the package file from the installer temp
 * path, so it must already be there.
 */
using InstallersCommonClasses;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace PackageInstaller.Helpers
{
    /// <summary>
    /// The bundled launcher package, installed and removed through the Appx PowerShell cmdlets.
    /// </summary>
    internal class Package
    {
        private const string PackageResourceName = "PackageInstaller.Files.LauncherReceiver_x64.msix";
        private const string ManifestFileName = "AppxManifest.xml";
        private const string LauncherProcessName = "LauncherReceiver";

        private static string BundledPackagePath => Path.Combine(InstallerPaths.GetInstallerTempPath(), EmbeddedFiles.PACKAGE_FILE_NAME);

        /// <summary>
        /// Makes a PowerShell single-quoted literal, doubling each embedded quote: a'b becomes
        /// 'a''b'.
        /// </summary>
        private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

        public Task InstallPackage()
        {
            return RunCmdlet("Add-AppxPackage", $"Add-AppxPackage -Path {Quote(BundledPackagePath)} -ForceApplicationShutdown -ErrorAction Stop");
        }

        public Task UninstallPackage()
        {
            // Braces are doubled to produce a literal script block; each installed version with
            // that name is removed, and when none is installed nothing runs and the script exits
            // 0.
            return RunCmdlet("Remove-AppxPackage",
                $"Get-AppxPackage -Name {Quote(PackageUtils.PACKAGE_NAME)} | ForEach-Object {{ Remove-AppxPackage -Package $_.PackageFullName -ErrorAction Stop }}");
        }

        public Task ProvisionPackageForAllUsers()
        {
            return RunCmdlet("Add-AppxProvisionedPackage",
                $"Add-AppxProvisionedPackage -Online -PackagePath {Quote(BundledPackagePath)} -SkipLicense -ErrorAction Stop | Out-Null");
        }

        public Task<bool> DeprovisionPackageForAllUsers()
        {
            // Failure comes back as the helper's bool instead of an exception.
            return Task.Run(() => AllUsersDeprovision.RemoveProvisionedPackageForAllUsers(PackageUtils.PACKAGE_NAME, Program.Log.WriteLog));
        }

        public Task ForceToKillCurrentLauncher()
        {
            return Task.Run(() =>
            {
                // Kills each process with that name and waits for it to exit, so the task
                // completes only when none remain; with none running it completes at once.
                foreach (Process launcher in Process.GetProcessesByName(LauncherProcessName))
                {
                    Program.Log.WriteLog($"Stopping {LauncherProcessName} ({launcher.Id})");
                    launcher.Kill();
                    launcher.WaitForExit();
                }
            });
        }

        /// <summary>
        /// The Identity version in the bundled package's manifest.
        /// </summary>
        public static string GetBundledVersion()
        {
            using (Stream package = Assembly.GetExecutingAssembly().GetManifestResourceStream(PackageResourceName))
            using (ZipArchive archive = new ZipArchive(package, ZipArchiveMode.Read))
            using (Stream manifest = archive.GetEntry(ManifestFileName).Open())
            {
                // Matching on LocalName ignores the manifest's XML namespace; a missing manifest
                // entry or Identity element throws.
                XElement identity = XDocument.Load(manifest).Root.Elements().First(element => element.Name.LocalName == "Identity");
                return (string)identity.Attribute("Version");
            }
        }

        /// <summary>
        /// The family name of the provisioned package, or else the user's; null when neither is
        /// there.
        /// </summary>
        public static string GetPackageFamilyName()
        {
            var systemRegistry = new SystemRegistry();
            // The all-users store under LocalMachine is checked first, then the repository in the
            // hive of the user running explorer.
            AppPackage package = PackageUtils.GetAppPackage(systemRegistry, PackageUtils.ProvisionedPackagesKey, Program.Log, original: false)
                ?? PackageUtils.GetAppPackage(systemRegistry, PackageUtils.UserPackagesKey, Program.Log, original: true);
            return package?.PackageFamilyName;
        }

        private static Task RunCmdlet(string cmdlet, string command)
        {
            return Task.Run(() =>
            {
                // The catch prints the error record and exits 1, otherwise 0, so a failure raised
                // by -ErrorAction Stop becomes a nonzero exit code.
                string script = $"try {{ {command} }} catch {{ Write-Output $_; exit 1 }}{Environment.NewLine}exit 0";
                if (AllUsersDeprovision.RunEncodedPowerShell(script, Program.Log.WriteLog) != 0)
                {
                    throw new Exception($"{cmdlet} failed");
                }
            });
        }
    }
}

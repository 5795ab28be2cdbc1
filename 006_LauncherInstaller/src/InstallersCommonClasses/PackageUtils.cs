using System;
using System.IO;
using System.Linq;

namespace InstallersCommonClasses
{
    /// <summary>
    /// An installed Appx package, as its full name "Name_Version_Architecture_ResourceId_PublisherId"
    /// describes it.
    /// </summary>
    public class AppPackage
    {
        public string Name { get; private set; }
        public Version Version { get; private set; }
        public string PackageFamilyName { get; private set; }

        /// <summary>
        /// Null when the full name is not of that form.
        /// </summary>
        public static AppPackage FromFullName(string fullName)
        {
            string[] parts = (fullName ?? string.Empty).Split('_');
            if (parts.Length != 5 || !Version.TryParse(parts[1], out Version version))
            {
                return null;
            }

            return new AppPackage { Name = parts[0], Version = version, PackageFamilyName = parts[0] + "_" + parts[4] };
        }
    }

    /// <summary>
    /// The launcher package as it is installed for the user, and its data folders.
    /// </summary>
    internal static class PackageUtils
    {
        public const string APP_NAME = "Gartanex Launcher";
        public const string PACKAGE_NAME = "GartaNex.Launcher";
        public const string LAUNCH_PROTOCOL = "gartanexlauncher:";

        // Appx keeps a key per installed package, named by its full name, under the user's
        // repository, and one per provisioned package under the all-users store.
        public const string UserPackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
        public const string ProvisionedPackagesKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Applications";

        private const string LocalState = "LocalState";
        private const string Settings = "Settings";
        private const string BackupFolder = "LauncherBackup";

        /// <summary>
        /// Version 1 of the launcher can't be upgraded in place: it is removed before the install.
        /// </summary>
        public static bool IsLauncherV1Installed()
        {
            AppPackage package = GetAppPackage(null);
            return package != null && package.Version.Major == 1;
        }

        /// <summary>
        /// The newest launcher package installed for the user, or null.
        /// </summary>
        public static AppPackage GetAppPackage(Logs log)
        {
            return GetAppPackage(new SystemRegistry(), UserPackagesKey, log, original: true);
        }

        public static AppPackage GetAppPackage(ISystemRegistry systemRegistry, string packagesKey, Logs log, bool original)
        {
            try
            {
                ISystemRegistryKey packages = original
                    ? systemRegistry.OpenOriginalUserSubKey(packagesKey, false)
                    : systemRegistry.OpenLocalMachineSubKey(packagesKey, false);
                return packages?.GetSubKeyNames()
                    .Select(AppPackage.FromFullName)
                    .Where(package => package != null && string.Equals(package.Name, PACKAGE_NAME, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(package => package.Version)
                    .FirstOrDefault();
            }
            catch (Exception e)
            {
                log?.WriteLog($"GetAppPackage failed, error message: {e.Message}", true);
                return null;
            }
        }

        /// <summary>
        /// Throws when the package is not installed for the user.
        /// </summary>
        public static string GetLocalStatePath(Logs log)
        {
            return Path.Combine(GetPackageDataPath(log), LocalState);
        }

        private static string GetPackageDataPath(Logs log)
        {
            AppPackage package = GetAppPackage(log) ?? throw new InvalidOperationException($"{PACKAGE_NAME} is not installed");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", package.PackageFamilyName);
        }

        public static void BackupStateAndSettings(Logs log)
        {
            string backup = Path.Combine(InstallerPaths.GetInstallerTempPath(), BackupFolder);
            if (Directory.Exists(backup))
            {
                Directory.Delete(backup, true);
            }
            CopyStateAndSettings(GetPackageDataPath(log), backup);
            log.WriteLog($"Backed up {APP_NAME} state and settings to {backup}");
        }

        public static void RestoreStateAndSettings(Logs log)
        {
            string backup = Path.Combine(InstallerPaths.GetInstallerTempPath(), BackupFolder);
            CopyStateAndSettings(backup, GetPackageDataPath(log));
            Directory.Delete(backup, true);
            log.WriteLog($"Restored {APP_NAME} state and settings");
        }

        private static void CopyStateAndSettings(string source, string destination)
        {
            foreach (string folder in new[] { LocalState, Settings })
            {
                CopyFolder(Path.Combine(source, folder), Path.Combine(destination, folder));
            }
        }

        private static void CopyFolder(string source, string destination)
        {
            if (!Directory.Exists(source))
            {
                return;
            }

            Directory.CreateDirectory(destination);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
            }
            foreach (string folder in Directory.GetDirectories(source))
            {
                CopyFolder(folder, Path.Combine(destination, Path.GetFileName(folder)));
            }
        }
    }
}

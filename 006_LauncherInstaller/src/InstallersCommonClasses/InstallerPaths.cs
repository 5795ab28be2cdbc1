/*
 * Builds two shared ProgramData folders under the same vendor subfolder: a Temp folder for
 * extracted files and logs, and a Launcher folder for shared settings. Each getter creates its
 * folder on demand, so callers can use the returned path right away.
 */
using System;
using System.IO;

namespace InstallersCommonClasses
{
    internal static class InstallerPaths
    {
        private const string GartaNex = "GartaNexTechnologies";
        private const string Launcher = "Launcher";
        private const string Temp = "Temp";

        public static string GetInstallerTempPath()
        {
            // Created through FileSystemPermissions only when missing, so the Users grant is
            // applied only at creation.
            string installerTempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GartaNex, Temp);
            if (!Directory.Exists(installerTempPath))
            {
                FileSystemPermissions.CreateDirectory(installerTempPath);
            }
            return installerTempPath;
        }

        /// <summary>
        /// isForMachine names the caller's context; the shared folder is the same for both.
        /// </summary>
        public static string GetSharedSettingsPath(bool createIfNotExists = true, bool isForMachine = false)
        {
            string sharedSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GartaNex, Launcher);
            if (createIfNotExists)
            {
                // Unlike the temp folder, this folder gets the Users grant on every call, even
                // when it already exists.
                FileSystemPermissions.EnsureDirectoryWithModifyPermissions(sharedSettingsPath);
            }
            return sharedSettingsPath;
        }

        /// <summary>
        /// Called only for the side effect of creating the folder.
        /// </summary>
        public static void EnsureInstallerTempFolder()
        {
            GetInstallerTempPath();
        }

        public static void EnsureSharedSettingsFolder()
        {
            GetSharedSettingsPath(createIfNotExists: true);
        }
    }
}

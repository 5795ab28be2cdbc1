/*
 * Installs the bundled package for the current user. It stages embedded files into the installer
 * temp folder, replaces a detected v1 launcher while carrying its state and settings over,
 * installs the package, then publishes the settings file, the fresh-install marker and two
 * companion executables. Staging in CopyEmbeddedFiles must run before InstallHomeButton and
 * InstallToastNotification, because both copy from the temp folder, and RemoveEmbeddedFiles runs
 * before staging and again after the install. Each companion pairs an executable name, a
 * dependency list and a temp subfolder name, and that same triple drives staging, installing and
 * removal. The public methods log failures and return 1 instead of throwing.
 */
using InstallersCommonClasses;
using PackageInstaller.Helpers;
using PackageInstaller.PackageDependencies;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace PackageInstaller.Functions
{
    /// <summary>
    /// Protected members let InstallMachine reuse staging, companion installation and temp cleanup.
    /// </summary>
    internal class Install
    {
        /// <summary>
        /// Public so Uninstall deletes exactly the folders this class creates under
        /// ExecutableDependencyFolder.
        /// </summary>
        public const string HomeButtonInstallSubfolder = "LauncherHomeButton";
        public const string ToastNotificationInstallSubfolder = "LauncherToastNotification";

        /// <summary>
        /// Name of the marker file written into the package's local state folder on a fresh install
        /// and deleted on a non-fresh one.
        /// </summary>
        protected const string FreshInstallFileName = "FreshInstall";

        /// <summary>A distinct namespace for .NET Core EmbeddedFileProvider purposes.</summary>
        protected const string ResourcesNamespace = "PackageInstaller.Files";
        /// <summary>
        /// Each of these names is used twice: as a segment of the embedded resource prefix for the
        /// dependency list, and as the temp subfolder that the dependencies are staged into and
        /// removed from.
        /// </summary>
        protected const string LauncherHomeButtonDependencies = "LauncherHomeButtonDependencies";
        protected const string LauncherToastNotificationDependencies = "LauncherToastNotificationDependencies";

        /// <summary>
        /// One instance serves staging, removal and extraction of every embedded item for the
        /// lifetime of this object.
        /// </summary>
        private readonly EmbeddedFiles _embeddedFiles = new EmbeddedFiles(ResourcesNamespace, Program.Log);
        /// <summary>
        /// The prefix expands to "PackageInstaller.Files.LauncherHomeButtonDependencies.", ending
        /// in a dot after the folder segment.
        /// </summary>
        private readonly IPackageDependencies _homeButtonDependencies = new PackageDependencies.PackageDependencies($"{ResourcesNamespace}.{LauncherHomeButtonDependencies}.");
        private readonly IPackageDependencies _toastNotificationDependencies = new PackageDependencies.PackageDependencies($"{ResourcesNamespace}.{LauncherToastNotificationDependencies}.");

        /// <summary>
        /// Returns 0 on success, or 1 when any step throws; the exception is logged, not rethrown.
        /// RemoveEmbeddedFiles runs after the catch in both outcomes, so an exception from that
        /// cleanup is the only one that escapes.
        /// </summary>
        public async Task<int> InstallPackage(string settingsFilePath, bool noOnboarding)
        {
            int returnValue = 0;

            try
            {
                Program.Log.WriteLog($"Installing package for user {Environment.UserName}");

                CopyEmbeddedFiles();

                // Captured before anything is installed or restored, because later steps write
                // into the local state folder that this check looks for.
                var isFreshInstall = IsFreshInstall();
                var launcherV1 = PackageUtils.IsLauncherV1Installed();
                Package package = new Package();

                // A v1 launcher is killed, its state and settings are backed up, and then it is
                // uninstalled before the new package goes on. The restore at the second check runs
                // only if InstallPackage returned, since a throw jumps straight to the catch.
                if (launcherV1)
                {
                    Program.Log.WriteLog($"{PackageUtils.APP_NAME} v1 detected. Backing up settings and uninstalling...");

                    await package.ForceToKillCurrentLauncher();
                    PackageUtils.BackupStateAndSettings(Program.Log);
                    await package.UninstallPackage();
                }

                await package.InstallPackage();

                if (launcherV1)
                {
                    PackageUtils.RestoreStateAndSettings(Program.Log);
                }

                CopySettingsFile(settingsFilePath);
                // Example: with no local state folder at the start, isFreshInstall is true and the
                // marker is written with the onboarding flag; otherwise any existing marker is
                // deleted.
                CreateOrDeleteFreshInstallFile(isFreshInstall, noOnboarding);

                // These read the executables and dependencies that CopyEmbeddedFiles staged, so
                // they must come before RemoveEmbeddedFiles.
                InstallHomeButton();
                InstallToastNotification();
            }
            catch (Exception e)
            {
                Program.Log.WriteLog($"{e.Message}{Environment.NewLine}", error: true);
                Program.Log.WriteLog($"Full Stacktrace: {e.StackTrace}", error: true);
                returnValue = 1;
            }

            RemoveEmbeddedFiles();

            return returnValue;
        }

        /// <summary>
        /// Stages the package, then each companion executable with its dependencies, into the
        /// installer temp folder. A failure is logged and rethrown, so the caller decides the exit
        /// code.
        /// </summary>
        protected void CopyEmbeddedFiles()
        {
            try
            {
                // Clean up at the start, in case the previous iteration crashed or was killed without cleaning up.
                RemoveEmbeddedFiles();
                _embeddedFiles.CopyEmbeddedFile(EmbeddedFiles.PACKAGE_FILE_NAME);
                CopyEmbeddedFilesForHomeButton();
                CopyEmbeddedFilesForToastNotification();
            }
            catch (Exception e)
            {
                Program.Log.WriteLog($"CopyEmbeddedFiles failed, error message: {e.Message}", error: true);
                Program.Log.WriteLog($"Full Stacktrace: {e.StackTrace}", error: true);
                // throw e restarts the exception's stack trace at this line; the trace logged just
                // above still records its origin.
                throw e;
            }
        }

        private void CopyEmbeddedFilesForHomeButton()
        {
            CopyEmbeddedFilesForExecutableDependency(
                EmbeddedFiles.HOME_BUTTON_FILE_NAME,
                _homeButtonDependencies,
                LauncherHomeButtonDependencies);
        }

        private void CopyEmbeddedFilesForToastNotification()
        {
            CopyEmbeddedFilesForExecutableDependency(
                EmbeddedFiles.TOAST_NOTIFICATION_FILE_NAME,
                _toastNotificationDependencies,
                LauncherToastNotificationDependencies);
        }

        /// <summary>
        /// The executable is copied to the temp root and its dependencies into the named subfolder;
        /// InstallExecutableDependency later reads from these same two places.
        /// </summary>
        private void CopyEmbeddedFilesForExecutableDependency(
            string exeFileName,
            IPackageDependencies exeDependencies,
            string dependenciesTempFolder)
        {
            _embeddedFiles.CopyEmbeddedFile(exeFileName);
            List<PackageDependency> packageDependencies = exeDependencies.GetPackageDependencies();
            // Example: the home button's dependencies land in <installer
            // temp>\LauncherHomeButtonDependencies.
            string tempPath = Path.Combine(InstallerPaths.GetInstallerTempPath(), dependenciesTempFolder);
            packageDependencies.ForEach(dependency =>
                _embeddedFiles.CopyEmbeddedResource(dependency.ResourceName, dependency.FileName, tempPath));
        }

        /// <summary>
        /// Removes every staged item: the package, both executables and both dependency subfolders,
        /// matching what CopyEmbeddedFiles creates.
        /// </summary>
        protected void RemoveEmbeddedFiles()
        {
            _embeddedFiles.RemoveEmbeddedFile(EmbeddedFiles.PACKAGE_FILE_NAME);
            _embeddedFiles.RemoveEmbeddedFile(EmbeddedFiles.HOME_BUTTON_FILE_NAME);
            _embeddedFiles.RemoveEmbeddedFolder(LauncherHomeButtonDependencies);
            _embeddedFiles.RemoveEmbeddedFile(EmbeddedFiles.TOAST_NOTIFICATION_FILE_NAME);
            _embeddedFiles.RemoveEmbeddedFolder(LauncherToastNotificationDependencies);
        }

        /// <summary>
        /// "Fresh" means the package's local state folder does not exist yet. If resolving or
        /// checking that path throws, the install is treated as fresh.
        /// </summary>
        private static bool IsFreshInstall()
        {
            try
            {
                return !Directory.Exists(PackageUtils.GetLocalStatePath(Program.Log));
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// A true isFreshInstall writes the marker with a payload built from noOnboarding. A false
        /// one deletes an existing marker, or does nothing if there is none. Errors are logged and
        /// rethrown, which fails the whole install.
        /// </summary>
        private static void CreateOrDeleteFreshInstallFile(bool isFreshInstall, bool noOnboarding)
        {
            try
            {
                Program.Log.WriteLog("Detecting fresh install...");
                string freshInstallPath = Path.Combine(PackageUtils.GetLocalStatePath(Program.Log), FreshInstallFileName);

                if (isFreshInstall)
                {
                    using (FileStream fileStream = FileSystemPermissions.CreateFile(freshInstallPath))
                    using (StreamWriter writer = new StreamWriter(fileStream))
                    {
                        writer.Write(FreshInstallPayload.Create(noOnboarding));
                    }
                }
                else if (File.Exists(freshInstallPath))
                {
                    File.Delete(freshInstallPath);
                }
            }
            catch (Exception e)
            {
                Program.Log.WriteLog($"CreateOrDeleteFreshInstallFile failed, error message: {e.Message}", error: true);
                Program.Log.WriteLog($"Full Stacktrace: {e.StackTrace}", error: true);
                throw;
            }
        }

        /// <summary>
        /// Copies the caller's file into the per-user shared settings folder under its own file
        /// name, after deleting the .lsf files already there. Failures are logged and rethrown.
        /// </summary>
        private static void CopySettingsFile(string settingsFilePath)
        {
            try
            {
                // Trimming first makes a whitespace-only path count as missing, and ?. keeps a
                // null path from throwing.
                if (string.IsNullOrEmpty(settingsFilePath?.Trim()))
                {
                    // No file was passed in by the caller, skip this step and return.
                    return;
                }

                Program.Log.WriteLog($"Copying settings file {settingsFilePath}...");
                string settingsFileName = Path.GetFileName(settingsFilePath);
                // isForMachine false selects the per-user folder; the machine-wide install passes
                // true.
                string sharedSettingsPath = InstallerPaths.GetSharedSettingsPath(isForMachine: false);

                SharedSettingsCleanup.DeleteSharedSettingsFiles(sharedSettingsPath);

                string destination = Path.Combine(sharedSettingsPath, settingsFileName);
                // overwrite is false. The cleanup just above has already removed any same-named
                // .lsf file from the destination.
                FileSystemPermissions.CopyFile(settingsFilePath, destination, overwrite: false);
            }
            catch (Exception e)
            {
                Program.Log.WriteLog($"CopySettingsFile failed, error message: {e.Message}", error: true);
                Program.Log.WriteLog($"Full Stacktrace: {e.StackTrace}", error: true);
                throw e;
            }
        }

        /// <summary>
        /// Returns 0 as soon as the process is started, not once the app is running. A failure to
        /// start is logged and gives 1.
        /// </summary>
        public int LaunchApp(bool kioskMode, string kioskStarterPath)
        {
            try
            {
                if (kioskMode)
                {
                    LaunchAppByKioskStarter(kioskStarterPath);
                }
                else
                {
                    LaunchAppByProtocol();
                }

                return 0;
            }
            catch (Exception e)
            {
                Program.Log.WriteLog($"LaunchApp failed, error message: {e.Message}", error: true);
                Program.Log.WriteLog($"Full Stacktrace: {e.StackTrace}", error: true);
                return 1;
            }
        }

        /// <summary>
        /// Shell execution hands the launch protocol URI to its registered handler, so the app
        /// opens without this code knowing its executable path.
        /// </summary>
        private void LaunchAppByProtocol()
        {
            Uri uri = new Uri(PackageUtils.LAUNCH_PROTOCOL);
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    UseShellExecute = true,
                    FileName = uri.ToString()
                });
        }

        private static void LaunchAppByKioskStarter(string kioskStarterPath)
        {
            // Passes run_launcher to the given executable. A null or missing path makes
            // Process.Start throw, and LaunchApp turns that into 1.
            System.Diagnostics.Process.Start(kioskStarterPath, "run_launcher");
        }

        protected void InstallHomeButton()
        {
            InstallExecutableDependency(
                HomeButtonInstallSubfolder,
                EmbeddedFiles.HOME_BUTTON_FILE_NAME,
                _homeButtonDependencies,
                LauncherHomeButtonDependencies);
        }

        protected void InstallToastNotification()
        {
            InstallExecutableDependency(
                ToastNotificationInstallSubfolder,
                EmbeddedFiles.TOAST_NOTIFICATION_FILE_NAME,
                _toastNotificationDependencies,
                LauncherToastNotificationDependencies);
        }

        /// <summary>
        /// Replaces the companion folder as a whole: it deletes the old folder, recreates it,
        /// copies each staged dependency (unpacking archives), and copies the executable last.
        /// Example for the home button: sources are &lt;temp&gt;\LauncherHomeButtonDependencies\*
        /// and &lt;temp&gt;\&lt;executable&gt;, and the target is
        /// ExecutableDependencyFolder("LauncherHomeButton").
        /// </summary>
        private static void InstallExecutableDependency(
            string destFolder,
            string exeFileName,
            IPackageDependencies exeDependencies,
            string dependenciesTempFolder)
        {
            string destinationPath = ExecutableDependencyFolder(destFolder);
            // Remove old dependencies
            if (Directory.Exists(destinationPath))
            {
                // The recursive delete drops files left by an earlier version, so only the current
                // dependency set remains.
                Directory.Delete(destinationPath, recursive: true);
            }

            // Create new dependency
            FileSystemPermissions.CreateDirectory(destinationPath);
            // Dependencies are copied in list order. An exception in one stops the rest and leaves
            // the folder partly filled without the executable.
            exeDependencies.GetPackageDependencies().ForEach(
                dependency => CopyExecutableDependency(dependency, dependenciesTempFolder, destinationPath));

            // Copy the executable once the dependencies are all in place.
            FileSystemPermissions.CopyFile(
                Path.Combine(InstallerPaths.GetInstallerTempPath(), exeFileName),
                Path.Combine(destinationPath, exeFileName),
                overwrite: true);
        }

        private static void CopyExecutableDependency(
            PackageDependency dependency,
            string dependenciesTempFolder,
            string destinationPath)
        {
            // This is the same path used as the copy target below; it is reused for extraction and
            // deletion.
            string destinationFullName = Path.Combine(destinationPath, dependency.FileName);
            FileSystemPermissions.CopyFile(
                Path.Combine(InstallerPaths.GetInstallerTempPath(), dependenciesTempFolder, dependency.FileName),
                Path.Combine(destinationPath, dependency.FileName),
                overwrite: true);

            // Unzip the file if the dependency is a zip file and clean up.
            if (dependency.FileName.EndsWith(".zip"))
            {
                // Archive entries are extracted straight into the companion folder, and this
                // overload throws if an entry's file already exists there, for example one copied
                // by an earlier dependency. The ".zip" match is case-sensitive, so a name ending
                // in ".ZIP" is copied but not unpacked.
                ZipFile.ExtractToDirectory(destinationFullName, destinationPath);
                // The archive itself is deleted after extraction, so only its contents stay.
                File.Delete(destinationFullName);
            }
        }

        /// <summary>
        /// Companion executables are installed under the machine-wide ProgramData folder, for
        /// example "%ProgramData%\GartaNexTechnologies\Launcher\LauncherHomeButton".
        /// </summary>
        public static string ExecutableDependencyFolder(string subFolderName)
        {
            // The path depends only on the subfolder name and the common application data folder,
            // so every user and both install paths resolve the same location, and Uninstall
            // deletes it through this same method.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "GartaNexTechnologies",
                "Launcher",
                subFolderName);
        }
    }
}

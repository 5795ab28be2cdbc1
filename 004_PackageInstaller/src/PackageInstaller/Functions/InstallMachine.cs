using InstallersCommonClasses;
using PackageInstaller.Helpers;
using System;
using System.IO;
using System.Threading.Tasks;

namespace PackageInstaller.Functions
{
    /// <summary>
    /// The headless, machine-wide install path (<c>install-machine</c>). Stages the bundled MSIX,
    /// publishes the optional settings file and the companion executables machine-wide, and
    /// provisions the package for all users.
    /// </summary>
    internal class InstallMachine : Install
    {
        /// <param name="packageVersion">The bundled launcher MSIX version being provisioned; persisted on success.</param>
        public async Task<int> InstallForMachine(string packageVersion, string settingsFilePath)
        {
            try
            {
                // The version is required because it is written to the registry after provisioning
                // succeeds.
                if (string.IsNullOrWhiteSpace(packageVersion))
                {
                    Program.Log.WriteLog($"{Commands.InstallMachine} requires a package version as its first argument; none was supplied. Usage: PackageInstaller.exe install-machine <packageVersion> [\"<settingsFilePath>\"]", error: true);
                    return 1;
                }

                Program.Log.WriteLog($"Installing package machine-wide (no user session). Version: {packageVersion}");

                // The temp folder is created before staging, because this path can run without a
                // user session.
                InstallerPaths.EnsureInstallerTempFolder();

                // Stage the embedded files into the installer temp folder (same staging
                // the per-user path uses).
                CopyEmbeddedFiles();

                // Settings and companions are published before provisioning, so they are already
                // in place when the package is provisioned for users.
                CopyMachineSettingsFile(settingsFilePath);

                InstallHomeButton();
                InstallToastNotification();

                Package package = new Package();
                await package.ProvisionPackageForAllUsers();

                // Persist the machine-wide install marker LAST, so a failed provisioning can
                // never leave a stale "installed for all users" hint. The flag write is
                // load-bearing; the version write is supplementary and must not fail the
                // install after a successful provisioning.
                AllUsersInstallRegistry allUsersRegistry =
                    new AllUsersInstallRegistry(new SystemRegistry());
                allUsersRegistry.SetInstalledForAllUsers(true);
                try
                {
                    allUsersRegistry.SetProvisionedVersion(packageVersion);
                }
                catch (Exception versionException)
                {
                    Program.Log.WriteLog(
                        $"Provisioned machine-wide, but failed to persist ProvisionedVersion: {versionException.Message}",
                        error: true);
                }

                Program.Log.WriteLog("Machine-wide install succeeded.");
                return 0;
            }
            catch (Exception e)
            {
                Program.Log.WriteLog($"InstallForMachine failed, error message: {e.Message}", error: true);
                Program.Log.WriteLog($"Full Stacktrace: {e.StackTrace}", error: true);
                return 1;
            }
            finally
            {
                // The finally block removes the staged files on every return path, including the
                // early return taken when the version is missing.
                RemoveEmbeddedFiles();
            }
        }

        /// <summary>
        /// Publish an optional settings file to the machine-wide shared settings directory.
        /// Clears stale shared settings files first so only the supplied file remains.
        /// </summary>
        private static void CopyMachineSettingsFile(string settingsFilePath)
        {
            // A null, empty or whitespace-only path is a no-op, matching the per-user
            // CopySettingsFile.
            if (string.IsNullOrEmpty(settingsFilePath?.Trim()))
            {
                // No settings file was supplied; nothing to publish machine-wide.
                Program.Log.WriteLog("No settings file supplied; nothing to publish machine-wide.");
                return;
            }

            Program.Log.WriteLog($"Publishing settings file {settingsFilePath} machine-wide...");
            string sharedSettingsPath = InstallerPaths.GetSharedSettingsPath(isForMachine: true);
            SharedSettingsCleanup.DeleteSharedSettingsFiles(sharedSettingsPath);
            string destination = Path.Combine(sharedSettingsPath, Path.GetFileName(settingsFilePath));
            // The copy uses overwrite false. It cannot collide with an earlier .lsf file because
            // those were just deleted, but it would still throw if a non-.lsf file of the same
            // name were present.
            FileSystemPermissions.CopyFile(settingsFilePath, destination, overwrite: false);
        }
    }
}

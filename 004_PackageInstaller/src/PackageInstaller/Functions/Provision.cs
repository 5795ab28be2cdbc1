using InstallersCommonClasses;
using PackageInstaller.Helpers;
using System;
using System.Threading.Tasks;

namespace PackageInstaller.Functions
{
    /// <summary>
    /// The headless <c>provision</c> subcommand: extracts the bundled MSIX, provisions it for all
    /// users, records the machine-wide flag and the provisioned version, and removes the extracted
    /// temp copy afterward.
    /// </summary>
    internal class Provision
    {
        /// <summary>A distinct namespace for .NET Core EmbeddedFileProvider purposes.</summary>
        private const string ResourcesNamespace = "PackageInstaller.Files";

        private readonly EmbeddedFiles _embeddedFiles = new EmbeddedFiles(ResourcesNamespace, Program.Log);

        /// <returns>0 on success, non-zero on failure.</returns>
        public async Task<int> ProvisionForAllUsers()
        {
            try
            {
                Program.Log.WriteLog("Provisioning package for all users...");

                // Clean up any leftover extracted MSIX from a previous run that crashed or was killed.
                _embeddedFiles.RemoveEmbeddedFile(EmbeddedFiles.PACKAGE_FILE_NAME);
                _embeddedFiles.CopyEmbeddedFile(EmbeddedFiles.PACKAGE_FILE_NAME);

                Package package = new Package();
                await package.ProvisionPackageForAllUsers();

                // Persist the machine-wide install marker LAST, so a failed provisioning can
                // never leave a stale "installed for all users" hint. The flag write is
                // load-bearing; the version write is supplementary and must not fail the
                // provision after provisioning succeeded.
                AllUsersInstallRegistry allUsersRegistry =
                    new AllUsersInstallRegistry(new SystemRegistry());
                allUsersRegistry.SetInstalledForAllUsers(true);
                try
                {
                    // Unlike install-machine, this subcommand takes the version from the bundled
                    // package instead of from an argument.
                    allUsersRegistry.SetProvisionedVersion(Package.GetBundledVersion());
                }
                catch (Exception versionException)
                {
                    Program.Log.WriteLog(
                        $"Provisioned for all users, but failed to persist ProvisionedVersion: {versionException.Message}",
                        error: true);
                }

                Program.Log.WriteLog("Provisioning for all users succeeded.");
                return 0;
            }
            catch (Exception e)
            {
                Program.Log.WriteLog($"ProvisionForAllUsers failed, error message: {e.Message}", error: true);
                Program.Log.WriteLog($"Full Stacktrace: {e.StackTrace}", error: true);
                return 1;
            }
            finally
            {
                // The extracted MSIX is only needed during provisioning.
                _embeddedFiles.RemoveEmbeddedFile(EmbeddedFiles.PACKAGE_FILE_NAME);
            }
        }
    }
}

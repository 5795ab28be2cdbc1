using InstallersCommonClasses;
using System;
using System.IO;

namespace PackageInstaller.Functions
{
    /// <summary>
    /// Removal of the shared settings files, shared by the install and uninstall paths.
    /// </summary>
    internal static class SharedSettingsCleanup
    {
        /// <summary>
        /// True when no all-users install is recorded, so the shared settings may be removed.
        /// </summary>
        public static bool ShouldRemoveSharedSettings(ISystemRegistry systemRegistry)
        {
            // If the all-users flag is set, the shared settings are kept, because other users'
            // installs may still depend on them.
            return !new AllUsersInstallRegistry(systemRegistry).IsInstalledForAllUsers();
        }

        /// <summary>
        /// Deletes every <c>.lsf</c> file in <paramref name="sharedPath"/>, clearing the IsReadOnly
        /// attribute first so the delete can succeed. A missing folder is a no-op.
        /// </summary>
        public static void DeleteSharedSettingsFiles(string sharedPath)
        {
            if (!Directory.Exists(sharedPath))
            {
                return;
            }

            // Only files matching *.lsf are removed; other files in the folder are left in place.
            foreach (string settingsFile in Directory.GetFiles(sharedPath, "*.lsf"))
            {
                FileInfo fileInfo = new FileInfo(settingsFile);
                // File.Delete fails on read-only files, so the attribute is cleared first.
                if (fileInfo.IsReadOnly)
                {
                    fileInfo.IsReadOnly = false;
                }
                File.Delete(settingsFile);
            }
        }

        /// <summary>
        /// Runs <paramref name="cleanup"/>, reporting any failure to <paramref name="onError"/> and
        /// returning 1 instead of 0.
        /// </summary>
        public static int SafeCleanup(Action cleanup, Action<Exception> onError)
        {
            // Every exception is caught, so one cleanup step cannot stop the steps that follow it.
            try
            {
                cleanup();
                return 0;
            }
            catch (Exception ex)
            {
                onError(ex);
                return 1;
            }
        }
    }
}

/*
 * Finds each local user profile through the registry ProfileList and deletes AppX package data
 * folders under that profile's AppData\Local\Packages. Failures are collected per folder and
 * thrown together as one AggregateException after all profiles have been tried, so one locked
 * folder doesn't stop the rest. Each deletion first clears read-only attributes throughout the
 * tree and uses extended-length paths.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace InstallersCommonClasses
{
    /// <summary>
    /// Removes the AppData\Local\Packages\&lt;Family&gt; folders that Windows leaves behind under each profile
    /// after the AppX registration is removed. Missing directories are fine.
    /// </summary>
    public class OrphanedPackageDataCleanup
    {
        private const string ProfileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        private const string ProfileImagePathValue = "ProfileImagePath";
        /// <summary>
        /// Only profiles whose SID has this prefix are kept, which skips service accounts such as
        /// S-1-5-18.
        /// </summary>
        private const string UserSidPrefix = "S-1-5-21-";
        private const string LongPathPrefix = @"\\?\";

        private readonly ISystemRegistry _systemRegistry;

        public OrphanedPackageDataCleanup(ISystemRegistry systemRegistry)
        {
            _systemRegistry = systemRegistry;
        }

        /// <summary>
        /// Returns an empty list when ProfileList cannot be opened. Subkeys without a usable
        /// ProfileImagePath are skipped.
        /// </summary>
        public IReadOnlyList<string> GetUserProfileRoots()
        {
            var roots = new List<string>();
            var profileList = _systemRegistry.OpenLocalMachineSubKey(ProfileListKey, writable: false);
            if (profileList == null)
            {
                return roots;
            }

            foreach (string subKeyName in profileList.GetSubKeyNames())
            {
                if (subKeyName == null || !subKeyName.StartsWith(UserSidPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A missing subkey or a non-string value gives null here, and that profile is
                // skipped.
                string? profilePath = _systemRegistry
                    .OpenLocalMachineSubKey(ProfileListKey + @"\" + subKeyName, writable: false)
                    ?.GetValue(ProfileImagePathValue) as string;

                if (profilePath != null && !string.IsNullOrWhiteSpace(profilePath))
                {
                    roots.Add(profilePath);
                }
            }

            return roots;
        }

        /// <summary>
        /// Deletes one exact family folder per profile; a blank name does nothing.
        /// </summary>
        public void DeleteOrphanedPackageData(string familyName)
        {
            if (string.IsNullOrWhiteSpace(familyName))
            {
                return;
            }

            var failures = new List<Exception>();
            foreach (string root in GetUserProfileRoots())
            {
                string userDir = Path.Combine(root, "AppData", "Local", "Packages", familyName);
                try
                {
                    if (Directory.Exists(userDir))
                    {
                        ForceDeleteDirectory(userDir);
                    }
                }
                catch (Exception ex)
                {
                    failures.Add(new InvalidOperationException($"Could not remove '{userDir}'", ex));
                }
            }

            if (failures.Count > 0)
            {
                throw new AggregateException("One or more orphaned package-data folders could not be removed", failures);
            }
        }

        /// <summary>
        /// Removes every Packages folder, in each user profile, whose name starts with
        /// PackageName + "_", so the folders of all versions of the package are matched.
        /// </summary>
        public void DeleteOrphanedPackageDataByName(string packageName)
        {
            if (string.IsNullOrWhiteSpace(packageName))
            {
                return;
            }

            // The underscore stops a name from matching longer names: "App" matches
            // "App_1.0_x64__abc" but not "AppHelper_1.0".
            string prefix = packageName + "_";

            var failures = new List<Exception>();
            foreach (string root in GetUserProfileRoots())
            {
                string packagesDir = Path.Combine(root, "AppData", "Local", "Packages");
                // A profile without a Packages folder is skipped and does not count as a failure.
                if (!Directory.Exists(packagesDir))
                {
                    continue;
                }

                string[] families;
                try
                {
                    families = Directory.GetDirectories(packagesDir, prefix + "*");
                }
                catch (Exception ex)
                {
                    failures.Add(new InvalidOperationException($"Could not enumerate '{packagesDir}'", ex));
                    continue;
                }

                foreach (string family in families)
                {
                    try
                    {
                        ForceDeleteDirectory(family);
                    }
                    catch (Exception ex)
                    {
                        failures.Add(new InvalidOperationException($"Could not remove '{family}'", ex));
                    }
                }
            }

            if (failures.Count > 0)
            {
                throw new AggregateException("One or more orphaned package-data folders could not be removed", failures);
            }
        }

        /// <summary>
        /// Clears read-only on every file and folder in the tree, then deletes the whole tree
        /// recursively.
        /// </summary>
        private static void ForceDeleteDirectory(string path)
        {
            // Uses the extended-length prefix so paths longer than 260 characters can be removed.
            string extendedPath = LongPathPrefix + path;
            string[] files = Directory.GetFiles(extendedPath, "*", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                ClearReadOnly(file);
            }
            string[] dirs = Directory.GetDirectories(extendedPath, "*", SearchOption.AllDirectories);
            Array.Reverse(dirs);
            foreach (string dir in dirs)
            {
                ClearReadOnly(dir);
            }
            // The root's own attribute is cleared too, because the enumerations above cover only
            // its contents.
            ClearReadOnly(extendedPath);
            Directory.Delete(extendedPath, true);
        }

        private static void ClearReadOnly(string entry)
        {
            // File.GetAttributes and SetAttributes also work on directories, so one helper serves
            // both.
            FileAttributes attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(entry, attributes & ~FileAttributes.ReadOnly);
            }
        }
    }
}

/*
 * Creates folders and files and, on Windows, adds an Allow rule that gives BUILTIN\Users
 * modify-level rights. This keeps items made by an elevated installer writable by standard users.
 * Folder rules inherit to subfolders and files, while file rules cover that file alone. Creation
 * applies the grant only under ProgramData, but EnsureDirectoryWithModifyPermissions applies it to
 * any path. On other platforms the ACL steps are skipped.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace InstallersCommonClasses
{
    internal static class FileSystemPermissions
    {
        /// <summary>
        /// The grant is applied only for paths under ProgramData.
        /// </summary>
        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
            SetFolderModifyPermissions(path);
        }

        /// <summary>
        /// Creates the directory if missing and grants the Users group Modify access,
        /// also when the directory already exists.
        /// </summary>
        public static void EnsureDirectoryWithModifyPermissions(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            GrantUsersModify(path);
        }

        private static void SetFolderModifyPermissions(string path)
        {
            if (IsProgramDataPath(path))
            {
                GrantUsersModify(path);
            }
        }

        private static void GrantUsersModify(string path)
        {
            // Non-Windows platforms have no ACLs to change.
            if (!HasAccessRules)
            {
                return;
            }

            try
            {
                DirectorySecurity directorySecurity = Directory.GetAccessControl(path);
                // These flags add up to FileSystemRights.Modify. ContainerInherit and
                // ObjectInherit make the rule apply to every subfolder and file below the folder.
                FileSystemAccessRule accessRule = new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData |
                                                FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                                                FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes |
                                                FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow);
                directorySecurity.AddAccessRule(accessRule);
                Directory.SetAccessControl(path, directorySecurity);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or PrivilegeNotHeldException)
            {
                // Logged with error false, so this message goes only to event subscribers and not
                // to the log file.
                new Logs("app").WriteLog($"Could not apply Users:Modify grant on '{path}' (no WRITE_DAC; expected on an unelevated, non-owner call — the elevated ServiceInstaller is authoritative): {ex.Message}", false);
            }
        }

        /// <summary>
        /// Creates or truncates the file and closes that handle before changing its ACL, then
        /// reopens it for writing. The caller must dispose the returned stream.
        /// </summary>
        public static FileStream CreateFile(string filePath)
        {
            File.Create(filePath).Dispose();
            SetFileModifyPermissions(filePath);
            return File.OpenWrite(filePath);
        }

        public static void CopyFile(string source, string destination, bool overwrite = false)
        {
            File.Copy(source, destination, overwrite);
            // Permissions are set only when overwrite is true; a plain copy leaves the
            // destination's ACL as the copy produced it.
            if (overwrite)
            {
                SetFileModifyPermissions(destination);
            }
        }

        private static void SetFileModifyPermissions(string filePath)
        {
            // The file rule has no inheritance flags because files have no children.
            if (HasAccessRules && IsProgramDataPath(filePath))
            {
                FileInfo fileInfo = new FileInfo(filePath);
                FileSecurity fileSecurity = fileInfo.GetAccessControl();
                fileSecurity.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData |
                                                FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                                                FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes |
                                                FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
                    AccessControlType.Allow));
                fileInfo.SetAccessControl(fileSecurity);
            }
        }

        /// <summary>
        /// Access rules exist on Windows only; elsewhere (Mono) there is nothing to grant.
        /// </summary>
        private static bool HasAccessRules => Environment.OSVersion.Platform == PlatformID.Win32NT;

        private static bool IsProgramDataPath(string path)
        {
            string programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // A plain prefix test: for example, with ProgramData at C:\ProgramData, the path
            // C:\ProgramData\X\Temp matches.
            return path.StartsWith(programDataPath);
        }
    }
}

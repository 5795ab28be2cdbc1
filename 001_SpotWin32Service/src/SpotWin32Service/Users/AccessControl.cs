/*
 * Gives the account running the process ownership of a directory tree and full control over it,
 * and clears attributes along the way. AllowFullControl recurses into every subdirectory, removing
 * the read-only flag and updating the ACL of each one. It resets every file's attributes to Normal
 * but leaves file ACLs unchanged.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Serilog;

namespace SpotWin32Service.Users
{
    public class AccessControl : IAccessControl
    {
        private static readonly ILogger _log = Log.ForContext<WindowsTempUser>();

        /// <summary>
        /// Attribute errors are logged and skipped. An exception from the ACL change or from
        /// listing a folder stops the walk and propagates to the caller.
        /// </summary>
        public void AllowFullControl(DirectoryInfo dir)
        {
            RemoveReadOnlyAttribute(dir);
            AddAccessControlAllowFullControl(dir);

            foreach (DirectoryInfo dInfo in dir.GetDirectories())
            {
                AllowFullControl(dInfo);
            }

            foreach (FileInfo fInfo in dir.GetFiles())
            {
                FileClearAttributes(fInfo);
            }
        }

        private void RemoveReadOnlyAttribute(DirectoryInfo dInfo)
        {
            try
            {
                dInfo.Attributes &= ~FileAttributes.ReadOnly;
            }
            catch (Exception ex)
            {
                _log.Error(ex, dInfo.FullName);
            }
        }

        private void FileClearAttributes(FileInfo fInfo)
        {
            try
            {
                // Normal replaces all attributes at once, so hidden, system and read-only flags
                // are all cleared.
                fInfo.Attributes = FileAttributes.Normal;
            }
            catch (Exception ex)
            {
                _log.Error(ex, fInfo.FullName);
            }
        }

        /// <summary>
        /// Makes the current process identity the owner and adds an allow rule giving that account
        /// full control, then writes the descriptor back. Existing rules are kept.
        /// </summary>
        private void AddAccessControlAllowFullControl(DirectoryInfo dInfo)
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            dSecurity.SetOwner(identity.User);
            dSecurity.AddAccessRule(new FileSystemAccessRule(identity.Name, FileSystemRights.FullControl, AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);
        }
    }
}

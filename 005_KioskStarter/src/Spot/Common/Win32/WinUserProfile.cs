/*
 * Wraps shell and user-profile Win32 calls: reading a known folder path, and creating or deleting
 * the local profile for an account. Both profile operations first turn the account name into a SID
 * string through GetUserSid. If that lookup fails, they return false without calling native code.
 */
using Serilog;
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Spot.Common.Win32
{
    public class WinUserProfile
    {
        private static readonly ILogger _log = Log.ForContext<WinUserProfile>();

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath);

        [DllImport("userenv.dll", CharSet = CharSet.Auto)]
        private static extern int CreateProfile([MarshalAs(UnmanagedType.LPWStr)] string pszUserSid, [MarshalAs(UnmanagedType.LPWStr)] string pszUserName, [Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszProfilePath, uint cchProfilePath);

        [DllImport("userenv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool DeleteProfile(string sidString, string profilePath, string computerName);

        public static string GetAllUsersFolder()
        {
            try
            {
                IntPtr path;

                // The folder is picked by its fixed known-folder id; flags 0 and a zero token ask
                // for the default path as seen by the current user.
                var ret = SHGetKnownFolderPath(new Guid("0762D272-C50A-4BB0-A382-697DCD729B80"), 0, IntPtr.Zero, out path);

                var folder = Marshal.PtrToStringUni(path);

                //Free memory!
                Marshal.FreeCoTaskMem(path);

                return folder;
            }
            catch
            {
                // Any failure while reading or freeing the path falls back to a fixed users path.
                return @"C:\Users\";
            }
        }

        public static bool CreateUserProfile(string username)
        {
            // A 260-character buffer, whose capacity is passed to CreateProfile as the buffer
            // length.
            var pszProfilePath = new StringBuilder(260);
            uint cchProfilePath = (uint)pszProfilePath.Capacity;

            var userSid = GetUserSid(username);

            // CreateProfile returns an HRESULT, so only 0 counts as success.
            return !String.IsNullOrEmpty(userSid) && CreateProfile(userSid, username, pszProfilePath, cchProfilePath) == 0;
        }

        public static bool DeleteUserProfile(string username)
        {
            var sid = GetUserSid(username);

            // A null profile path and a null computer name let DeleteProfile find the profile from
            // the SID on the local machine.
            return !String.IsNullOrEmpty(sid) && DeleteProfile(sid, null, null);
        }

        public static string GetUserSid(string username)
        {
            try
            {
                // Translate throws for names that do not resolve. The catch below then returns an
                // empty string, which both profile methods treat as failure.
                return new NTAccount(username).Translate(typeof(SecurityIdentifier)).ToString();
            }
            catch (Exception ex)
            {
                _log.Error(ex, ex.Message);
                return String.Empty;
            }
        }

    }
}

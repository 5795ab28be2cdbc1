/*
 * Wraps shell32 and userenv calls for Windows user profiles: finding a known users folder, and
 * creating or deleting the profile of a named account. Creation and deletion first turn the
 * account name into a SID string through GetUserSid and return false without calling native code
 * when that fails. GetUserSid logs lookup errors and returns an empty string instead of throwing.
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

        [DllImport ("shell32.dll")]
        static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)]Guid rfid, uint dwFlags, nint hToken, out nint pszPath);

        [DllImport("userenv.dll", CharSet = CharSet.Auto)]
        static extern int CreateProfile([MarshalAs(UnmanagedType.LPWStr)] string pszUserSid, [MarshalAs(UnmanagedType.LPWStr)] string pszUserName, [Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszProfilePath, uint cchProfilePath);

        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool DeleteProfile(string sidString, string profilePath, string computerName);

        static public string GetAllUsersFolder()
        {
            try
            {
                SHGetKnownFolderPath(new Guid("0762D272-C50A-4BB0-A382-697DCD729B80"), 0, IntPtr.Zero, out nint usersFolder);
                // The shell allocates the returned string; it is copied into a managed string and
                // then released with FreeCoTaskMem, and the pointer is not used after that.
                string path = Marshal.PtrToStringUni(usersFolder); Marshal.FreeCoTaskMem(usersFolder);
                return path;
            }
            catch
            {
                // Returned when any step above throws.
                return @"C:\Users\";
            }
        }

        static public bool CreateUserProfile(string username)
        {
            StringBuilder sb = new StringBuilder(260);        // allocate space for the profile path
            // The buffer's capacity in characters is passed as cchProfilePath, so the native call
            // cannot write past the StringBuilder.
            uint pathLength = (uint)sb.Capacity;

            string sid = GetUserSid(username);
            if (string.IsNullOrEmpty(sid))
                return false;

            // CreateProfile returns an HRESULT, and only 0 (S_OK) counts as success; every other
            // code yields false. The created profile path is left in sb and not returned.
            return (CreateProfile(sid, username, sb, pathLength) == 0) ;
        }

        static public bool DeleteUserProfile(string username)
        {
            string sid = GetUserSid(username);
            if (string.IsNullOrEmpty(sid))
                return false;

            // Only the SID identifies the profile; the null path and computer name leave those
            // choices to DeleteProfile, which then works on the local machine.
            return DeleteProfile(sid, null, null) ;
        }

        static public string GetUserSid(string username)
        {
            try
            {
                NTAccount ntAccount = new NTAccount(username);
                // Translate throws for names that do not map to an account; the catch below turns
                // that into an empty string.
                SecurityIdentifier sid = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
                return sid.ToString();
            }
            catch (Exception e)
            {
                _log.Error(e, e.Message);
                return string.Empty;
            }
        }
    }
}

/*
 * Impersonates the logged-on user by borrowing the token of a running explorer process. Its token
 * is opened for query and duplicate, duplicated at impersonation level, and handed to
 * WindowsIdentity.Impersonate, whose context lasts until the caller disposes it. GetCurrentSid and
 * GetCurrentName read the thread's current identity. They return the impersonated user only inside
 * that scope, and the service's own account otherwise.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Spot.Common.Win32;

namespace SpotWin32Service.Clear
{
    /// <summary>
    /// Runs code as the logged-on user, who is the one running explorer.
    /// </summary>
    public interface IImpersonation
    {
        /// <summary>
        /// Impersonates until the result is disposed.
        /// </summary>
        IDisposable ImpersonateCurrentUser();

        string GetCurrentSid();

        string GetCurrentName();
    }

    public class Impersonation : IImpersonation
    {
        private const string ExplorerProcessName = "explorer";
        private const uint TOKEN_DUPLICATE = 0x0002;
        private const uint TOKEN_QUERY = 0x0008;
        private const int SecurityImpersonation = 2;

        /// <summary>
        /// No explorer runs, so nobody is logged on yet.
        /// </summary>
        public class CannotFindExplorerException : Exception
        {
            public CannotFindExplorerException() : base("Cannot find a running explorer process")
            {
            }
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateToken(IntPtr existingTokenHandle, int impersonationLevel, out IntPtr duplicateTokenHandle);

        public IDisposable ImpersonateCurrentUser()
        {
            // FirstOrDefault takes whichever explorer comes first in the process list, so with
            // several users logged on any of them may be picked.
            Process explorer = Process.GetProcessesByName(ExplorerProcessName).FirstOrDefault();
            if (explorer == null)
            {
                throw new CannotFindExplorerException();
            }

            // 0x0008 | 0x0002 gives 0x000A: query and duplicate rights on the explorer token.
            if (!WindowsApiWrapper.OpenProcessToken(explorer.Handle, TOKEN_QUERY | TOKEN_DUPLICATE, out IntPtr token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                if (!DuplicateToken(token, SecurityImpersonation, out IntPtr duplicate))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                try
                {
                    // The identity keeps its own copy of the token.
                    return WindowsIdentity.Impersonate(duplicate);
                }
                finally
                {
                    // Both handles are closed in finally blocks, so they are released whether
                    // impersonation succeeds or throws.
                    WindowsApiWrapper.CloseHandle(duplicate);
                }
            }
            finally
            {
                WindowsApiWrapper.CloseHandle(token);
            }
        }

        public string GetCurrentSid()
        {
            return WindowsIdentity.GetCurrent().User?.Value;
        }

        public string GetCurrentName()
        {
            return WindowsIdentity.GetCurrent().Name;
        }
    }
}

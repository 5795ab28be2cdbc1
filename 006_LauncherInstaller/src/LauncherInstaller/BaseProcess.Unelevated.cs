/*
 * Starts a child process under the desktop shell's user token rather than this process's own, so
 * an elevated installer can run something as the logged-on user without elevation.
 * StartUnelevatedProcess takes the shell's process id from its window and opens that process and
 * its token. It duplicates the token as a primary token and passes it to CreateProcessWithTokenW,
 * then blocks until the child exits and returns its exit code. The constants, structs and imports
 * here all serve that one path. Each handle it opens is closed in finally blocks, whether the call
 * succeeds or throws.
 */
using Spot.Common.Win32;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace LauncherInstaller
{
    public partial class BaseProcess
    {
        /// <summary>
        /// Access rights used below: the shell's token is opened with TOKEN_DUPLICATE alone, and
        /// the duplicate is requested with query, assign-primary, duplicate, adjust-default and
        /// adjust-session-id rights.
        /// </summary>
        private const uint TOKEN_ASSIGN_PRIMARY = 0x0001;
        private const uint TOKEN_DUPLICATE = 0x0002;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint TOKEN_ADJUST_DEFAULT = 0x0080;
        private const uint TOKEN_ADJUST_SESSIONID = 0x0100;
        /// <summary>
        /// Arguments to DuplicateTokenEx; TokenPrimary makes the copy a token that can start a
        /// process rather than one that can only impersonate.
        /// </summary>
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        /// <summary>
        /// Creation flag so that a console program gets no console window.
        /// </summary>
        private const int CREATE_NO_WINDOW = 0x08000000;
        /// <summary>
        /// WaitForSingleObject timeout meaning wait with no limit.
        /// </summary>
        private const uint INFINITE = 0xFFFFFFFF;

        /// <summary>
        /// Sequential layout with UTF-16 strings, matching the native structure the W function
        /// takes by reference; cb must hold its marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Filled in by CreateProcessWithTokenW; the caller owns both handles and has to close
        /// them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Gives the shell's desktop window; the process that owns it supplies the user token.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        /// <summary>
        /// The command line is passed as a StringBuilder, a writable buffer, because the native
        /// parameter is not read-only.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessWithTokenW(IntPtr token, int logonFlags, string applicationName, StringBuilder commandLine, int creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);

        public static void WriteLog(string message)
        {
            WriteLog(message, false);
        }

        /// <summary>
        /// Runs the executable with the token of the desktop shell, so it runs as the logged-on
        /// user without elevation; waits for it and returns its exit code. Throws when there is
        /// no shell or the process can't be started.
        /// </summary>
        protected static uint StartUnelevatedProcess(string executable, string arguments)
        {
            IntPtr shellProcess = IntPtr.Zero, shellToken = IntPtr.Zero, token = IntPtr.Zero;
            try
            {
                // A shell process id of zero is taken to mean no shell, and the method stops
                // before opening anything.
                WindowsApiWrapper.GetWindowThreadProcessId(GetShellWindow(), out uint shellProcessId);
                if (shellProcessId == 0)
                {
                    throw new InvalidOperationException("No desktop shell is running to start an unelevated process from");
                }

                shellProcess = WindowsApiWrapper.OpenProcess(WindowsApiWrapper.ProcessAccessFlags.QueryInformation, false, (int)shellProcessId);
                // The chain stops at the first failing call and throws that call's error code.
                // Handles already obtained stay non-zero, so the outer finally still closes them.
                // Only the copy is used afterwards, never the shell's own token.
                if (shellProcess == IntPtr.Zero || !WindowsApiWrapper.OpenProcessToken(shellProcess, TOKEN_DUPLICATE, out shellToken) ||
                    !DuplicateTokenEx(shellToken, TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID,
                        IntPtr.Zero, SecurityImpersonation, TokenPrimary, out token))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // Only cb is set; every other field keeps its default value.
                var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)) };
                // The executable is quoted so that a path with spaces stays one token, and the
                // arguments follow as given: C:\Program Files\a.exe with /x becomes "C:\Program
                // Files\a.exe" /x.
                var commandLine = new StringBuilder("\"" + executable + "\" " + arguments);
                // No application name is given, so the program is taken from the first token of
                // commandLine.
                if (!CreateProcessWithTokenW(token, 0, null, commandLine, CREATE_NO_WINDOW, IntPtr.Zero, null, ref startupInfo, out PROCESS_INFORMATION process))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                try
                {
                    // Blocks the calling thread with no timeout, so a child that never ends keeps
                    // this call waiting forever.
                    WaitForSingleObject(process.hProcess, INFINITE);
                    GetExitCodeProcess(process.hProcess, out uint exitCode);
                    return exitCode;
                }
                finally
                {
                    // The child's handles are closed once it has ended, before the token handles
                    // in the outer finally.
                    WindowsApiWrapper.CloseHandle(process.hThread);
                    WindowsApiWrapper.CloseHandle(process.hProcess);
                }
            }
            finally
            {
                // Closes the handles in reverse order of opening and skips any still zero, which
                // happens when an earlier step threw.
                foreach (IntPtr handle in new[] { token, shellToken, shellProcess })
                {
                    if (handle != IntPtr.Zero)
                    {
                        WindowsApiWrapper.CloseHandle(handle);
                    }
                }
            }
        }
    }
}

using System.Diagnostics;
using System.IO;

namespace LauncherInstaller
{
    public interface IProcessExFactory
    {
        IProcessEx Create();
    }

    public interface IProcessEx
    {
        ProcessStartInfo StartInfo { get; set; }

        /// <summary>
        /// Returns stream which represents stdout as configured in <see cref="StartInfo"/>
        /// </summary>
        StreamReader StandardOutput { get; }

        /// <summary>
        /// Returns the exit code for a process which has exited, this should be called after calling
        /// <see cref="WaitForExit"/> otherwise it is meaningless.
        /// </summary>
        int ExitCode { get; }

        bool Start();
        void WaitForExit();
    }
}

using System.ComponentModel;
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

    /// <summary>
    /// Keeps the Visual Studio designer from opening this Process subclass as a component.
    /// </summary>
    [DesignerCategory("Code")]
    class ProcessEx : Process, IProcessEx
    {
        /// <summary>
        /// Explicit implementation exposes the Process members through IProcessEx so callers can
        /// use a test double.
        /// </summary>
        ProcessStartInfo IProcessEx.StartInfo { get => StartInfo; set => StartInfo = value; }

        StreamReader IProcessEx.StandardOutput => StandardOutput;

        int IProcessEx.ExitCode => ExitCode;

        bool IProcessEx.Start()
        {
            return Start();
        }

        void IProcessEx.WaitForExit()
        {
            WaitForExit();
        }
    }
}

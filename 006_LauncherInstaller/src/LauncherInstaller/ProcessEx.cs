using System.ComponentModel;
using System.Diagnostics;

namespace LauncherInstaller
{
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

        System.IO.StreamReader IProcessEx.StandardOutput => StandardOutput;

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

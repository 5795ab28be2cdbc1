using System;
using System.Diagnostics;

namespace Spot.Common.Win32
{
    /// <summary>
    /// Process starts and lookups, replaceable in tests.
    /// </summary>
    public interface ISystemProcesses
    {
        void Start(string file);

        void Start(string file, string args);

        void Start(ProcessStartInfo startInfo);

        ISystemProcess[] GetProcessesByName(string processName);

        ISystemProcess[] GetProcesses();

        int Id(ISystemProcess process);

        /// <summary>
        /// The account running this process, as DOMAIN\user.
        /// </summary>
        string GetCurrentUser();

        /// <summary>
        /// The account owning the process, as DOMAIN\user, or null when it can't be read.
        /// </summary>
        string GetProcessOwner(int pid);

        void RebootSystem();
    }

    /// <summary>
    /// One running process; Exited is raised with the Process itself as sender.
    /// </summary>
    public interface ISystemProcess
    {
        int Id { get; }

        string ProcessName { get; }

        bool EnableRaisingEvents { get; set; }

        event EventHandler Exited;
    }
}

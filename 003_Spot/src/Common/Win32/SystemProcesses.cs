using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Security.Principal;

namespace Spot.Common.Win32
{
    public class SystemProcesses : ISystemProcesses
    {
        public void Start(string file)
        {
            Process.Start(file);
        }

        public void Start(string file, string args)
        {
            Process.Start(file, args);
        }

        public void Start(ProcessStartInfo startInfo)
        {
            Process.Start(startInfo);
        }

        public ISystemProcess[] GetProcessesByName(string processName)
        {
            return Process.GetProcessesByName(processName).Select(process => (ISystemProcess)new SystemProcess(process)).ToArray();
        }

        public ISystemProcess[] GetProcesses()
        {
            return Process.GetProcesses().Select(process => (ISystemProcess)new SystemProcess(process)).ToArray();
        }

        public int Id(ISystemProcess process)
        {
            return process.Id;
        }

        public string GetCurrentUser()
        {
            return WindowsIdentity.GetCurrent().Name;
        }

        public string GetProcessOwner(int pid)
        {
            ManagementObjectSearcherWrapper searcher = new ManagementObjectSearcherWrapper();
            foreach (ManagementObject process in searcher.ExecuteQuery($"Select * From Win32_Process Where ProcessID = {pid}"))
            {
                // GetOwner fills the user name and its domain; a non-zero result means no owner.
                object[] owner = new object[2];
                if (Convert.ToInt32(process.InvokeMethod("GetOwner", owner)) == 0)
                {
                    return owner[1] + "\\" + owner[0];
                }
            }
            return null;
        }

        public void RebootSystem()
        {
            string shutdown = System.IO.Path.Combine(Environment.SystemDirectory, "shutdown.exe");
            Process.Start(new ProcessStartInfo(shutdown, "/r /f /t 0") { CreateNoWindow = true, UseShellExecute = false });
        }
    }

    public class SystemProcess : ISystemProcess
    {
        private readonly Process _process;

        public SystemProcess(Process process)
        {
            _process = process;
        }

        public int Id => _process.Id;

        public string ProcessName => _process.ProcessName;

        public bool EnableRaisingEvents { get => _process.EnableRaisingEvents; set => _process.EnableRaisingEvents = value; }

        public event EventHandler Exited
        {
            add => _process.Exited += value;
            remove => _process.Exited -= value;
        }
    }
}

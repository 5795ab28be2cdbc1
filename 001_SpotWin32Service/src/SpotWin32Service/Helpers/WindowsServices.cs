/*
 * Changes a Windows service's start mode through the WMI Win32_Service class. It starts a service
 * through ServiceController and waits up to 30 seconds for it to run.
 */
using System;
using System.Management;
using System.ServiceProcess;

namespace SpotWin32Service.Helpers
{
    /// <summary>
    /// Windows services: their start mode and their start.
    /// </summary>
    public interface IWindowsServices
    {
        void ChangeServiceStartMode(string serviceName, bool disabled);

        void StartService(string serviceName);
    }

    public class WindowsServices : IWindowsServices
    {
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Disabled, or else started automatically.
        /// </summary>
        public void ChangeServiceStartMode(string serviceName, bool disabled)
        {
            // The name is matched against the Win32_Service key, which is the service's short
            // name, not its display name.
            using (ManagementObject service = new ManagementObject($"Win32_Service.Name='{serviceName}'"))
            {
                service.InvokeMethod("ChangeStartMode", new object[] { disabled ? "Disabled" : "Automatic" });
            }
        }

        public void StartService(string serviceName)
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                    // A service in StartPending still gets Start here, and a timeout in the wait
                    // throws to the caller.
                    service.WaitForStatus(ServiceControllerStatus.Running, StartTimeout);
                }
            }
        }
    }
}

/*
 * Makes sure the Windows service named "Bonjour Service" is running, starting it when needed and
 * waiting up to 30 seconds for it to reach Running. Any failure, including a missing service or a
 * timeout, is logged and reported as false rather than thrown.
 */
using System;
using System.ServiceProcess;
using Serilog;

namespace SpotWin32Service.Clear
{
    /// <summary>
    /// Keeps the Bonjour Windows service running.
    /// </summary>
    public interface IBonjourServiceHelper
    {
        /// <summary>
        /// True when the service is present and running, started here if it was not.
        /// </summary>
        bool EnsureBonjourService();
    }

    public class BonjourServiceHelper : IBonjourServiceHelper
    {
        private const string BonjourServiceName = "Bonjour Service";
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

        private readonly ILogger _log = Log.ForContext<BonjourServiceHelper>();

        public bool EnsureBonjourService()
        {
            try
            {
                using (ServiceController service = new ServiceController(BonjourServiceName))
                {
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        _log.Information("Starting {Service}, it was {Status}", BonjourServiceName, service.Status);
                        // A service already in StartPending is not started again; the wait below
                        // covers it as well.
                        if (service.Status != ServiceControllerStatus.StartPending)
                        {
                            service.Start();
                        }
                        // WaitForStatus throws a timeout exception once 30 seconds pass, and the
                        // catch turns that into false.
                        service.WaitForStatus(ServiceControllerStatus.Running, StartTimeout);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Cannot ensure {Service} runs", BonjourServiceName);
                return false;
            }
        }
    }
}

/*
 * Starts an installer from the service, hidden and with the argument "silent", after checking that
 * its file exists. Update returns true once the start call returns, and false when the file is
 * missing or anything throws. True therefore does not report the outcome of the install itself.
 */
using System;
using System.Diagnostics;
using Spot.Common.Win32;
using Serilog;

namespace SpotWin32Service.Service
{
    public class ServiceUpdater
    {
        /// <summary>
        /// Because this is an expression-bodied property, a context logger is fetched on every use
        /// rather than held in a field.
        /// </summary>
        private ILogger Log => Serilog.Log.ForContext<ServiceUpdater>();
        private readonly ISystemProcesses _systemProcesses;
        private readonly ISystemFile _systemFile;

        public ServiceUpdater():
            this(new SystemProcesses(), new SystemFile())
        {}

        public ServiceUpdater(ISystemProcesses systemProcesses, ISystemFile systemFile)
        {
            _systemProcesses = systemProcesses;
            _systemFile = systemFile;
        }

        public bool Update(string installerPath)
        {
            try
            {
                if (!_systemFile.FileExists(installerPath))
                {
                    Log.Error("Cannot find the installer file at " + installerPath);
                    return false;
                }

                // The process is started but not waited on here, so Update returns while the
                // installer may still be running.
                StartProcessFromWindowsService(installerPath);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return false;
            }
        }

        private void StartProcessFromWindowsService(string path)
        {
            // Shell execute is off so that no window is created. Nothing is redirected: pipes
            // that nobody reads or closes would block the installer once full or read.
            var startInfo = new ProcessStartInfo(path)
            {
                UseShellExecute = false,
                RedirectStandardError = false,
                RedirectStandardInput = false,
                RedirectStandardOutput = false,
                CreateNoWindow = true,
                ErrorDialog = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "silent"
            };

            _systemProcesses.Start(startInfo);
        }
    }
}

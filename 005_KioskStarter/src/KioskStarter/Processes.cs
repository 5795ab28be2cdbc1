/*
 * Gathers the process, service, registry and package queries around the launcher. Polling tasks
 * wait, every WAITING_DELAY milliseconds and with no attempt limit, until explorer or
 * RuntimeBroker runs under the current user or the expected Windows service is running. The
 * launcher is opened by handing the shell a protocol URI, read from the registry or taken from a
 * built-in default. Other members check whether its package folder exists, read its registered
 * package version, and look up its receiver and home button processes.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using Serilog;
using Spot.Common.Win32;

namespace KioskStarter
{
    public class Processes : IProcesses
    {
        public const string LauncherAppName = "Launcher";
        private const string Userinit = "userinit.exe";
        private const string Explorer = "explorer";
        private const string RuntimeBroker = "RuntimeBroker";
        private const string LauncherProtocol = "gartanexlauncher:";
        private const string LauncherKey = "Software\\GartaNexTechnologiesLtd\\Launcher";
        private const string LauncherProtocolValueName = "protocol";
        private readonly ILogger _log = Serilog.Log.ForContext<Processes>();
        private readonly ISystemProcesses _systemProcesses;
        private readonly IRegistry _registry;
        private readonly ISystemDirectory _systemDirectory;
        private const string LauncherProcessName = "LauncherReceiver";
        private const string LauncherHomeButtonProcessName = "LauncherHomeButton";
        /// <summary>
        /// Poll interval in milliseconds shared by all the polling tasks; public static and
        /// mutable.
        /// </summary>
        public static int WAITING_DELAY = 200;

        public Processes() : this(
            new SystemProcesses(),
            new Registry(),
            new SystemDirectory())
        {
        }

        public Processes(ISystemProcesses systemProcesses, IRegistry registry, ISystemDirectory systemDirectory)
        {
            _systemProcesses = systemProcesses;
            _registry = registry;
            _systemDirectory = systemDirectory;
        }

        public void StartUserInit()
        {
            _systemProcesses.Start(Userinit);
        }

        public Task CheckExplorerExeAsync()
        {
            return CheckExeAsync(Explorer);
        }

        public Task CheckRuntimeBrokerExeAsync()
        {
            return CheckExeAsync(RuntimeBroker);
        }

        private async Task CheckExeAsync(string processName)
        {
            bool found = false;
            while (!found)
            {
                // The delay comes before the check, so even an immediate match completes only
                // after one interval, 200 ms by default.
                await Task.Delay(WAITING_DELAY); // to avoid processor overload by the while
                foreach (var process in _systemProcesses.GetProcessesByName(processName))
                {
                    // Only processes owned by the current user count, so an instance from another
                    // session does not end the wait.
                    if (IsRunningWithCurrentUser(_systemProcesses.Id(process)))
                    {
                        found = true;
                        break;
                    }
                }
            }
        }

        private bool IsRunningWithCurrentUser(int processId)
        {
            var currentUser = _systemProcesses.GetCurrentUser();
            var processOwner = _systemProcesses.GetProcessOwner(processId);
            // The owner strings are compared with ordinal equality.
            return currentUser == processOwner;
        }

        public void StartLauncher()
        {
            var protocol = ReadLauncherProtocolFromRegistry();
            var exeStartInfo = new System.Diagnostics.ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = protocol
            };

            _systemProcesses.Start(exeStartInfo);
        }

        /// <summary>
        /// A missing value or any read failure, including a non-string value whose cast throws,
        /// falls back to the built-in protocol.
        /// </summary>
        private string ReadLauncherProtocolFromRegistry()
        {
            try
            {
                var protocol = _registry.GetValue(LauncherKey, LauncherProtocolValueName);
                if (protocol != null)
                {
                    return (string)protocol;
                }
            }
            catch (Exception e)
            {
                _log.Error(e, e.Message);
            }

            return LauncherProtocol;
        }

        public async Task CheckLauncherServiceAsync()
        {
            bool found = false;
            while (found == false)
            {
                await Task.Delay(WAITING_DELAY);
                var service = GetSpotService();
                // A missing service yields null, so the loop keeps polling until the service
                // exists and reports Running.
                found = service != null && service.Status == ServiceControllerStatus.Running;
            }
        }

        private ServiceController GetSpotService()
        {
            try
            {
        	        // First throws when no service has this name; that is caught, logged and
        	        // turned into null on each poll.
        	        return ServiceController.GetServices().First(s => s.ServiceName == "SpotService");
            }
            catch (Exception e)
            {
                _log.Error(e, "GetSpotService");
                return null;
            }
        }

        public bool IsLauncherInstalled()
        {
            try
            {
                //Method to get the root launcher folder
                string localAppDataFolder = Path.Combine(Environment.GetEnvironmentVariable("LocalAppData"), "Packages");
                var directories = _systemDirectory.GetDirectories(localAppDataFolder);
                string folderName = $"GartaNex.{GetLauncherAppName()}_";
                // Matches directory names that begin with the prefix, the launcher app name and an
                // underscore; any failure, such as an unset LocalAppData, yields false.
                return directories.Where(item => item.Name.StartsWith(folderName)).Count() > 0;
            }
            catch (Exception e)
            {
                _log.Error(e, "IsLauncherInstalled");
                return false;
            }
        }

        public Version GetRegisteredLauncherVersion()
        {
            try
            {
                var manager = new Windows.Management.Deployment.PackageManager();

                string packageName = $"GartaNex.{GetLauncherAppName()}";


                // An empty user security identifier asks PackageManager for the current user's
                // packages.
                var packages = manager.FindPackagesForUser(string.Empty);
                foreach (var p in packages)
                {
                    if (p.Id.Name == packageName)
                    {
                        var version = p.Id.Version;
                        // The first package whose name matches exactly is converted to a
                        // System.Version; no match or an error returns null.
                        return new Version(version.Major, version.Minor, version.Build, version.Revision);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "GetRegisteredLauncherVersion");
            }

            return null;
        }

        public string GetLauncherAppName()
        {
            return LauncherAppName;
        }

        public ISystemProcess GetLauncherProcess()
        {
            // FirstOrDefault returns null when no receiver process is running.
            return _systemProcesses.GetProcessesByName(LauncherProcessName).FirstOrDefault();
        }

        public void ShutdownCurrentApp()
        {
            // Application.Shutdown must be called on the application's dispatcher thread.
            System.Windows.Application.Current.Shutdown();
        }

        public int LauncherHomeButtonProcessId()
        {
            var launcherHomeButtonProcess = _systemProcesses.GetProcessesByName(LauncherHomeButtonProcessName)
                .FirstOrDefault();
            if (launcherHomeButtonProcess == null)
            {
                // -1 stands for no running home button process.
                return -1;
            }

            return launcherHomeButtonProcess.Id;
        }
    }
}

/*
 * Runs as a Windows service that opens a socket server and carries out commands sent by a
 * connected launcher client. OnStart reports a pending state, then starts the kiosk checker and
 * the socket server. The server later calls ServerStatus, which stores the listening port in the
 * registry and reports the service as running, or reruns startup when the server is not ready.
 * Each incoming packet reaches SocketReceive, which decrypts the payload, splits it on '$',
 * dispatches on the command code to user, file, registry, power and event-log helpers, and replies
 * with a JSON status to the connected peer. Power, session and shutdown events are forwarded to
 * the kiosk checker.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Serilog;
using Spot.Common;
using Spot.Common.Win32;
using Spot.Common.Wrappers;
using Spot.Sockets;
using SpotWin32Service.Clear;
using SpotWin32Service.Helpers;
using SpotWin32Service.Kiosk;
using SpotWin32Service.Registry;
using SpotWin32Service.Service;
using SpotWin32Service.Users;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SpotWin32Service
{
    /// <summary>
    /// Acts both as the service host and as the listener that the SocketServer calls back through
    /// ServerStatus, SocketStatus and SocketReceive.
    /// </summary>
    public class SpotService : ServiceBase, ISocketServerListener
    {
        /// <summary>
        /// Peer id of the most recently connected client. SocketStatus sets and clears it, and
        /// SocketReceive uses it as the destination of every reply.
        /// </summary>
        private string ClientPeerId;
        private readonly SocketServer _sockets;
        /// <summary>
        /// Decrypts each incoming packet payload before it is parsed; it is built once with a fixed
        /// key string in the constructor.
        /// </summary>
        private readonly TEA _tea;
        private readonly KioskHelper _kiosk;
        private readonly ClearApp _clearApp;
        private readonly WindowsTempUser _windowsTempUser;
        private readonly SideloadMode _sideloadMode;
        private readonly ISystemProcesses _systemProcesses;
        private readonly ISystemDirectory _systemDirectory;
        private readonly ISystemFile _systemFile;
        private readonly ServiceUpdater _serviceUpdater;
        private readonly IKioskStarterChecker _kioskStarterChecker;
        private readonly IZoom _zoom;
        private readonly IBonjourServiceHelper _bonjourServiceHelper;
        private readonly IDeviceLicenseRegistry _deviceLicenseRegistry;
        private readonly ProvisionPackage _provisionPackage;
        /// <summary>
        /// The first '$'-separated field of a sideload command must match one of these tokens
        /// exactly. Otherwise the command changes nothing and is reported as an error.
        /// </summary>
        private const string SetSideloadMessage = "SetSideloadMode";
        private const string RestoreSideloadMessage = "RestoreSideloadMode";
        private System.ComponentModel.IContainer components;
        private readonly ILogger _log = Log.ForContext<SpotService>();

        /// <summary>
        /// Native call used to report start-pending, running and stopped states directly to the
        /// service control manager, outside the base class's own status reporting.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "SetServiceStatus", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        /// <summary>
        /// Turns on power, session-change and shutdown notifications so that the overrides below
        /// are called. It then builds every helper once; all of them are readonly and shared by the
        /// callbacks for the service's lifetime.
        /// </summary>
        public SpotService()
        {
            InitializeComponent();

            // Add/Remove events.
            CanHandlePowerEvent = true;
            CanHandleSessionChangeEvent = true;
            CanShutdown = true;


            _tea = new TEA("Please enter here your installer code");
            // Passes itself as the listener, so socket events arrive on this instance's
            // ServerStatus, SocketStatus and SocketReceive methods.
            _sockets = new SocketServer(new SpotSocketsLoggerWrapper(), this);
            _kiosk = new KioskHelper();
            _clearApp = new ClearApp();
            _windowsTempUser = new WindowsTempUser();
            _sideloadMode = new SideloadMode();
            _systemProcesses = new SystemProcesses();
            _systemFile = new SystemFile();
            _systemDirectory = new SystemDirectory();
            _serviceUpdater = new ServiceUpdater();
            _kioskStarterChecker = new KioskStarterChecker();
            _zoom = new Zoom();
            _bonjourServiceHelper = new BonjourServiceHelper();
            _deviceLicenseRegistry = new DeviceLicenseRegistry();
            _provisionPackage = new ProvisionPackage(_log);
        }

        /// <summary>
        /// Exceptions are logged and swallowed, so a failed start leaves the service process alive.
        /// ServerStatus calls this method again with null args when the server reports that it is
        /// not ready.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";
                _log.Information("Service started! Version {Version}", version);

                // Start the KioskStarter checker
                _kioskStarterChecker.Start();

                // Reports start-pending with a 100000 ms wait hint, which gives the socket server
                // time to come up before ServerStatus reports running.
                ServiceStatus serviceStatus = new()
                {
                    dwCurrentState = ServiceState.SERVICE_START_PENDING,
                    dwWaitHint = 100000
                };
                SetServiceStatus(ServiceHandle, ref serviceStatus);

                // Start server.
                // Will be later called back at ServerStatus()...
                _sockets.StartServer();
                // At startup an empty user name is passed here, while CREATE_USER later passes the
                // new user's name.
                _zoom.ForceShowControlsPanel("");
            }
            catch (Exception e)
            {
                _log.Error(e, "Server exception on start! ->", e.Message);
            }
        }

        /// <summary>
        /// Only the kiosk checker is stopped here; the socket server is left as it is.
        /// </summary>
        protected override void OnStop()
        {
            _log.Warning("OnStop()!");
            
            // Stop the KioskStarter checker
            _kioskStarterChecker.Stop();
        }

        // Handles power events.
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            try
            {
                // All three kinds of resume trigger the same checker callback as a session logoff.
                // Other power statuses are only passed on to the base class.
                if (powerStatus == PowerBroadcastStatus.ResumeAutomatic || powerStatus == PowerBroadcastStatus.ResumeCritical ||
                    powerStatus == PowerBroadcastStatus.ResumeSuspend)
                {
                    _kioskStarterChecker.OnPowerResumeOrSessionEnd();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "OnPowerEvent({PowerStatus}) failed", powerStatus);
            }
            
            // Call base to handle any other registered objects.
            return base.OnPowerEvent(powerStatus);
        }

        // Handles console events.
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                // Only logoff is acted on; logons, locks and other reasons just reach the base
                // class.
                if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
                {
                    _kioskStarterChecker.OnPowerResumeOrSessionEnd();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "OnSessionChange({Reason}) failed", changeDescription.Reason);
            }
            
            // Call base to handle any other registered objects.
            base.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// Checker failures are logged so that the base shutdown handling still runs.
        /// </summary>
        protected override void OnShutdown()
        {
            try
            {
                _kioskStarterChecker.OnSystemShutdown();
            }
            catch (Exception ex)
            {
                _log.Error(ex, "OnShutdown() failed");
            }

            base.OnShutdown();
        }

        /// <summary>
        /// Callback from the socket server after it has tried to start listening.
        /// </summary>
        public void ServerStatus(bool ready)
        {
            _log.Information("ServerStatus({IsReady})!", ready);
            ServiceStatus serviceStatus = new ServiceStatus();

            if (ready)
            {
                // The port and the workplace-join policy are written before running is reported.
                // Both helpers log their own failures and never throw, so running is still
                // reported if they fail.
                StoreListenPort();
                SetBlockAADWorkplaceJoinRegistry();
                
                serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
                SetServiceStatus(ServiceHandle, ref serviceStatus);
            }
            else
            {
                serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
                SetServiceStatus(ServiceHandle, ref serviceStatus);
                // When the server is not ready, the service reports stopped and then reruns the
                // whole startup sequence. That reports pending again and restarts the server.
                OnStart(null);
            }
        }

        /// <summary>
        /// Tracks a single client. Any connect replaces ClientPeerId, and any disconnect clears it
        /// and has _windowsTempUser delete the last users.
        /// </summary>
        public void SocketStatus(string peerId, bool connected)
        {
            _log.Information("STATUS: {PeerId}:{IsConnected}", peerId, connected);
            if (connected)
            {
                ClientPeerId = peerId;
            }
            else
            {
                ClientPeerId = null;
                _windowsTempUser.DeleteLastUsers();
            }
        }

        /// <summary>
        /// Handles one command packet. The payload is decrypted into UTF-8 text whose fields are
        /// separated by '$'; for content "Cmd$alice$x", data[0] is "Cmd", data[1] "alice" and
        /// data[2] "x". Commands read their arguments from fixed indexes, so a missing field throws
        /// IndexOutOfRangeException, which is logged and answered with the error status. A command
        /// that leaves content unchanged echoes the decrypted request back, or an empty string if
        /// decryption failed.
        /// </summary>
        public void SocketReceive(string peerId, LauncherPacket packet)
        {
            _log.Debug("RCV: {PeerId}:{packet}", peerId, packet);
            // Pauses the pinger for this peer while the command runs. The finally block at the end
            // resumes it even if sending the reply fails.
            _sockets.PausePinger(peerId, true);
            bool result = false;
            string content = "";
            
            try
            {
                content = Encoding.UTF8.GetString(_tea.Decrypt(packet.Data));
                string[] data = content.Split('$');
                _log.Debug("RCV (decoded): {PeerId} -> {dataStr}", peerId, content);

                switch ((LauncherServiceCmd)packet.Cmd)
                {
                    // The reported result comes only from CreateUser. If a later step throws, the
                    // exception is logged and CreateUser's result is still sent.
                    case LauncherServiceCmd.CREATE_USER:
                        result = _windowsTempUser.CreateUser(data[1], data[2]);
                        OfficeFix officeFix = new();
                        officeFix.Fix(data[1]);
                        _zoom.ForceShowControlsPanel(data[1]);
                        break;

                    case LauncherServiceCmd.DELETE_USER:
                        // Deletion runs on a thread-pool task and is reported as a success at
                        // once. Its outcome and any exception never reach the client.
                        _ = Task.Run(() => _windowsTempUser.DeleteUser(data[1]));
                        result = true;
                        break;

                    case LauncherServiceCmd.KEEP_ALIVE:
                        // The keep-alive handler gets the whole decrypted text, not a split field.
                        result = _kiosk.ProcessKeepAlive(content);
                        break;

                    case LauncherServiceCmd.CLEAR_APP:
                        result = _clearApp.ProcessRequest(data[1]);
                        break;

                    case LauncherServiceCmd.REBOOT:
                        result = _kiosk.Reboot();
                        break;

                    case LauncherServiceCmd.ENABLE_ADMIN:
                        result = _kiosk.UpdateUser(data[1], data[2]);
                        break;

                    case LauncherServiceCmd.COPY_FILE:
                        result = CopyFile(data[1], data[2]);
                        break;

                    case LauncherServiceCmd.SET_LOW_INTEGRITY:
                        result = SetLowIntegrity(data[1]);
                        break;

                    case LauncherServiceCmd.SET_SIDELOADMODE:
                        // The first field must equal the expected token; otherwise nothing changes
                        // and error is returned.
                        if (data[0] == SetSideloadMessage)
                        {
                            _sideloadMode.Set();
                            result = true;
                        }
                        break;

                    case LauncherServiceCmd.RESTORE_SIDELOADMODE:
                        if (data[0] == RestoreSideloadMessage)
                        {
                            _sideloadMode.Restore();
                            result = true;
                        }
                        break;

                    case LauncherServiceCmd.REMOVE_FILES:
                        result = RemoveFiles(data[1], data[2]);
                        break;

                    case LauncherServiceCmd.REMOVE_FILE:
                        result = RemoveFile(data[1]);
                        break;

                    case LauncherServiceCmd.REMOVE_FOLDER:
                        // data[2] is parsed with Convert.ToBoolean, so it must read "True" or
                        // "False" in any letter case. Any other text throws FormatException and
                        // yields an error reply.
                        result = RemoveDirectory(data[1], Convert.ToBoolean(data[2]));
                        break;

                    case LauncherServiceCmd.EMPTY_FOLDER:
                        result = EmptyFolder(data[1]);
                        break;

                    case LauncherServiceCmd.UPDATE_LAUNCHER_SERVICE:
                        result = _serviceUpdater.Update(data[1]);
                        break;
                    
                    // Unlike the other commands, this one reads data[0] and data[1] behind length
                    // checks and passes null for absent fields. It blocks the receive thread until
                    // the asynchronous provisioning finishes.
                    case LauncherServiceCmd.PROVISION_PACKAGE:
                        result = _provisionPackage
                            .ProvisionForAllUsers(
                                data.Length > 0 ? data[0] : null, 
                                data.Length > 1 ? data[1] : null)
                            .GetAwaiter().GetResult();
                        break;

                    case LauncherServiceCmd.CHECK_POWERCFG_REQUESTS:
                        // The reply content becomes "True" or "False" from the display-request
                        // check. The status is always ok, even when powercfg could not be run.
                        content = CheckPowerCfgDisplayRequest().ToString();
                        result = true;
                        break;

                    case LauncherServiceCmd.EXPORT_EVENT_LOGS:
                        try
                        {
                            string folder = data[1];
                            // A parse failure here is handled by the inner catch rather than the
                            // outer one. On success the folder path is returned as the content.
                            int days = Convert.ToInt32(data[2]);
                            result = ExportEventViewerLogs(folder, days);
                            if (result)
                            {
                                content = folder;
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex, ex.Message);
                            result = false;
                        }
                        break;

                    case LauncherServiceCmd.ENSURE_BONJOUR_SERVICE:
                        result = _bonjourServiceHelper.EnsureBonjourService();
                        content = result.ToString();
                        break;

                    case LauncherServiceCmd.SET_DEVICE_LICENSING_VALUE:
                        // The value is everything after the first '$', so later '$' characters
                        // survive: content "Name$a$b" gives data[0] "Name" and value "a$b". With
                        // no '$' at all, the value is an empty string.
                        int delimiterIndex = content.IndexOf('$');
                        string value = delimiterIndex >= 0 ? content.Substring(delimiterIndex + 1) : string.Empty;
                        result = _deviceLicenseRegistry.SetOrDeleteValue(data[0], value);
                        break;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failure {Exception} at SocketReceive({PeerId}:{packet})", ex.Message, peerId, packet);
            }

            try
            {
                // Every packet gets exactly one reply carrying "ok" or "error" plus content, under
                // the same command code as the request.
                string json = JsonConvert.SerializeObject(new SocketCmdResult { Status = result ? "ok" : "error", Content = content });
                // The reply goes to ClientPeerId as last set by SocketStatus, not to the peerId
                // argument.
                _sockets.Send(ClientPeerId, packet.Cmd, Encoding.UTF8.GetBytes(json), false);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failure sending back the result {Exception} at SocketReceive({PeerId}:{packet})", ex.Message, peerId, packet);
            }
            finally
            {
                // Always runs, so the pinger resumes whichever way the command or the send ended.
                _sockets.PausePinger(peerId, false);
            }
        }

        /// <summary>
        /// Writes the socket server's port as the string value ListenPort in a Launcher subkey
        /// under a vendor key in SOFTWARE. Missing subkeys are created on first run, and every
        /// failure is logged and swallowed.
        /// </summary>
        private void StoreListenPort()
        {
            try
            {
                RegistryKey? localMachine = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Default);
                if (localMachine == null)
                {
                    return;
                }

                RegistryKey? softwareKey = localMachine.OpenSubKey(@"SOFTWARE", true);
                if (softwareKey == null)
                {
                    throw new Exception("Cannot open registry");
                }

                // Keys are opened for writing and created if they are missing. A null from
                // CreateSubKey is treated as a failure and ends up in the catch.
                RegistryKey? companyKey = softwareKey.OpenSubKey(@"GartaNexTechnologies", true);
                if (companyKey == null)
                {
                    companyKey = softwareKey.CreateSubKey(@"GartaNexTechnologies", true);
                    if (companyKey == null)
                    {
                        throw new Exception("Cannot create registry key");
                    }
                }

                RegistryKey? launcherKey = companyKey.OpenSubKey(@"Launcher", true);
                if (launcherKey == null)
                {
                    launcherKey = companyKey.CreateSubKey(@"Launcher", true);
                    if (launcherKey == null)
                    {
                        throw new Exception("Cannot create registry key");
                    }
                }

                // The port is stored as text, so for port 5000 the value is the string "5000".
                launcherKey.SetValue("ListenPort", _sockets.Port.ToString(), Microsoft.Win32.RegistryValueKind.String);
                _log.Debug("Listening at port {port}", _sockets.Port);
            }
            catch (Exception e)
            {
                _log.Error(e, "Cannot store listen port! {message}", e.Message);
            }
        }

        /// <summary>
        /// Sets BlockAADWorkplaceJoin to 1 under the WorkplaceJoin policy key. The key is only
        /// opened and never created, so when the key is absent the value is not written and an
        /// error is logged.
        /// </summary>
        private void SetBlockAADWorkplaceJoinRegistry()
        {
            try
            {
                using RegistryKey? localMachine = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Default);
                using RegistryKey? workplaceJoinKey = localMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\WorkplaceJoin", true);

                if (workplaceJoinKey == null)
                {
                    _log.Error("Cannot open registry WorkplaceJoin");
                    return;
                }

                // Disable *dsreg.exe /AzureADJoin* app
                workplaceJoinKey.SetValue("BlockAADWorkplaceJoin", 1);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Cannot write BlockAADWorkplaceJoin registry; {message}", ex.Message);
            }
        }

        /// <summary>
        /// Overwrites dest if it already exists. Any failure, such as a missing source or a bad
        /// path, is logged and returns false.
        /// </summary>
        private bool CopyFile(string source, string dest)
        {
            try
            {
                File.Copy(source, dest, true);
                return true;
            }
            catch (Exception e)
            {
                _log.Error(e, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes the top-level files in folder that match searchPattern and leaves subfolders
        /// alone. Every file is tried even after an earlier failure, and the result stays false
        /// once any deletion fails. An exception from listing the folder itself propagates to the
        /// caller.
        /// </summary>
        private bool RemoveFiles(string folder, string searchPattern)
        {
            bool result = true;
            string[] filePaths = _systemDirectory.GetFiles(folder, searchPattern, SearchOption.TopDirectoryOnly);

            foreach (string filePath in filePaths)
            {
                result = RemoveFile(result, filePath);
            }

            return result;
        }

        /// <summary>
        /// Overload that carries an accumulated result through a loop. It returns the incoming
        /// result on success and false on failure, so later successes never hide an earlier
        /// failure. The read-only flag is cleared first because deleting a read-only file throws.
        /// </summary>
        private bool RemoveFile(bool result, string file)
        {
            try
            {
                _systemFile.SetIsReadOnly(file, false);
                _systemFile.Delete(file);
            }
            catch (Exception e)
            {
                _log.Error(e, e.Message);
                result = false;
            }

            return result;
        }

        private bool RemoveDirectory(string path, bool recursive)
        {
            try
            {
                _systemDirectory.Delete(path, recursive);
                return true;
            }
            catch (Exception e)
            {
                _log.Error(e, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes every file and subfolder inside path but keeps path itself. The result flag
        /// accumulates across all steps; if one file is locked, the result becomes false but the
        /// remaining files and folders are still processed.
        /// </summary>
        private bool EmptyFolder(string path, bool result = true)
        {
            result &= RemoveFiles(path, "*");

            // Delete child folders.
            string[] folders = _systemDirectory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly);

            foreach (string folder in folders)
            {
                // Each child is emptied depth-first and then deleted without recursion, so a
                // folder is removed only after its contents have been handled.
                result = RemoveFolderRecursively(result, folder);
            }

            return result;
        }

        // Empty dir then remove.
        private bool RemoveFolderRecursively(bool result, string dir)
        {
            // Works in mutual recursion with EmptyFolder. The folder must be empty before the
            // non-recursive delete; otherwise that delete throws and returns false.
            result = EmptyFolder(dir, result);
            result &= RemoveDirectory(dir, false);
            return result;
        }

        /// <summary>
        /// Standalone variant used by REMOVE_FILE. It starts from true and returns false only if
        /// clearing the read-only flag or deleting the file fails.
        /// </summary>
        private bool RemoveFile(string file)
        {
            bool result = true;

            try
            {
                _systemFile.SetIsReadOnly(file, false);
                _systemFile.Delete(file);
            }
            catch (Exception e)
            {
                _log.Error(e, e.Message);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Runs icacls on the given path to set its integrity level to low. True means only that
        /// the process was started; icacls's exit code and output are not checked.
        /// </summary>
        private bool SetLowIntegrity(string process)
        {
            // Find "icacls.exe" from "PATH" environment.

            // Set working folder to low integrity
            const string app = "icacls";
            const string args = "/setintegritylevel low";

            try
            {
                // The path is quoted first, so spaces or quotes in it stay a single argument to
                // icacls.
                _systemProcesses.Start(app, QuoteArgument(process) + " " + args);
                return true;
            }
            catch (Exception e)
            {
                _log.Error(e, e.Message);
                return false;
            }
        }

        // Quotes a value so that it is passed to the process as a single argument.
        private static string QuoteArgument(string value)
        {
            // Builds a quoted argument under the Windows command-line parsing rules, where
            // backslashes are literal unless they come before a quote. Runs of backslashes are
            // counted and written out once a different character arrives.
            StringBuilder sb = new("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Before a quote, each pending backslash is doubled and one extra backslash
                // escapes the quote; before other characters they are kept as they are. For
                // example, say "hi" becomes say \"hi\".
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }

            // Trailing backslashes are doubled so that they don't escape the closing quote: C:\a
            // b\ becomes "C:\a b\\".
            sb.Append('\\', backslashes * 2).Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Runs powercfg /requests through cmd.exe in the System32 folder and returns its standard
        /// output. If starting or reading fails, it returns an empty string.
        /// </summary>
        private string CheckPowerCfgRequests()
        {
            string output = string.Empty;

            try
            {
                string systemPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string cmdPath = Path.Combine(systemPath, "System32", "cmd.exe");
                using Process? p = Process.Start(new ProcessStartInfo
                {
                    FileName = cmdPath,
                    Arguments = "/Q /C powercfg /requests",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });

                // Output is read to the end before waiting, so the child cannot stall on a full
                // output pipe while this method waits.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            catch (Exception e)
            {
                _log.Error(e, e.Message);
                return string.Empty;
            }

            return output;
        }

        /// <summary>
        /// Returns true when the display section of the powercfg output lists at least one
        /// [process] request. The output is lowercased; each line that starts a known section opens
        /// a new list, and the non-blank lines after it are appended to that section's last entry.
        /// Lines before the first header are ignored, and any exception or empty output gives
        /// false.
        /// </summary>
        private bool CheckPowerCfgDisplayRequest()
        {
            Dictionary<string, List<string>> structuredData = [];
            // Group 1 captures the section name and group 2 the text after the colon. For
            // "display:" followed by "[process] x.exe", the display list ends as " [process]
            // x.exe", which matches; "display:" followed by "none." gives " none.", which does
            // not.
            Regex sectionRegex = new("(display|system|awaymode|execution|perfboost|activelockscreen):(.*)");
            try
            {
                // Run command and capture output
                string output = CheckPowerCfgRequests().ToLowerInvariant();
                string? currentSection = null;

                // Process each line
                string[] lines = output.Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines)
                {
                    string trimmedLine = line.Trim();

                    // Check if it's a section header
                    Match match = sectionRegex.Match(trimmedLine);
                    // The regex is not anchored, so a line containing a section name followed by a
                    // colon anywhere also starts a section.
                    if (match.Success)
                    {
                        currentSection = match.Groups[1].Value;
                        structuredData.Add(currentSection, []);
                        structuredData[currentSection].Add(match.Groups[2].Value.Trim());
                    }
                    else if (currentSection != null && !string.IsNullOrEmpty(trimmedLine))
                    {
                        // Append to the last element in the current section
                        structuredData[currentSection][structuredData[currentSection].Count - 1] += " " + trimmedLine;
                    }
                }

                return structuredData.ContainsKey("display") &&
                    structuredData["display"].Any(r => r.Contains("[process]"));

            }
            catch (Exception ex)
            {
                _log.Error(ex, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Exports Application and System event log entries from the last days days into
        /// Application.evtx and System.evtx in folder, creating the folder if needed. A blank
        /// folder gives false; any other failure is logged and also gives false.
        /// </summary>
        private bool ExportEventViewerLogs(string folder, int days)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder))
                {
                    return false;
                }

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // The XPath filter keeps events whose age is at most this many milliseconds; for
                // days 2 that is 172800000.
                long milliseconds = (long)TimeSpan.FromDays(days).TotalMilliseconds;
                string query = $"*[System[TimeCreated[timediff(@SystemTime) <= {milliseconds}]]]";
                using EventLogSession session = new();

                string applicationOutput = Path.Combine(folder, "Application.evtx");
                string systemOutput = Path.Combine(folder, "System.evtx");

                // Old export files are removed first so that each export writes a fresh file. A
                // failed delete is only logged.
                try
                {
                    if (File.Exists(applicationOutput))
                    {
                        File.Delete(applicationOutput);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Failed to delete " + applicationOutput);
                }

                try
                {
                    if (File.Exists(systemOutput))
                    {
                        File.Delete(systemOutput);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Failed to delete " + systemOutput);
                }

                // If the Application export throws, the System export is skipped and false is
                // returned.
                session.ExportLog("Application", PathType.LogName, query, applicationOutput);
                session.ExportLog("System", PathType.LogName, query, systemOutput);
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Disposes the component container together with the base service.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the component container and sets the service name that the base class reports.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "Service1";
        }
    }
}

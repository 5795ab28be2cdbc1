/*
 * Sends requests to a local launcher service over a loopback socket and waits for its replies. The
 * service port is read once from the 64-bit HKLM registry and cached. Each request encrypts its
 * payload with TEA, sends it to the current service peer, and blocks a worker task on an
 * AutoResetEvent. The task resumes when the nested listener raises the matching event or the
 * timeout expires. The listener records the peer id on connect and clears it and reconnects on
 * disconnect, so InitServiceConnection must run and a connection must be reported before requests
 * can reach the service.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Threading;

using Microsoft.Win32;
using Spot.Common;
using Spot.Sockets;

namespace LauncherInstaller.ServiceCommunication
{
    /// <summary>
    /// This is Provisioned when the service replied with status "ok", ServiceError when it replied
    /// with anything else, and TimedOut when no reply came within ProvisionCallTimeout.
    /// </summary>
    enum ProvisionPackageResult
    {
        Provisioned,
        ServiceError,
        TimedOut,
    }

    class ServiceMessages
    {
        private const string LauncherKeyPath = "SOFTWARE\\GartaNexTechnologies\\Launcher";
        private const string ServicePortValueName = "ListenPort";
        private const string SetSideloadMessage = "SetSideloadMode";
        private const string RestoreSideloadMessage = "RestoreSideloadMode";
        /// <summary>
        /// Timeouts are in milliseconds: 30 s for the sideload calls, and 60 s for provisioning in
        /// the next constant.
        /// </summary>
        private const int CallTimeout = 30000;
        private const int ProvisionCallTimeout = 60000;

        private readonly TEA _tea;
        /// <summary>
        /// This is set by ServiceListener.SocketStatus when the service connects and nulled on
        /// disconnect, and every Send targets it.
        /// </summary>
        private string ServicePeerId;
        private readonly ISocketServer _sockets;
        private readonly ServiceListener _serviceListener;
        /// <summary>
        /// A value of 0 means the port has not been read yet, and DetectPort fills it once.
        /// </summary>
        private int _currentPort;

        public ServiceMessages()
        {
            _tea = new TEA("Please enter here your installer code");
            _serviceListener = new ServiceListener(this);
            // The listener is handed to the socket server so that socket callbacks drive the
            // events the Send methods wait on.
            _sockets = new SocketServer(new SpotSocketsLoggerWrapper(BaseProcess.Logger), _serviceListener);
        }

        public void Reconnect()
        {
            InitServiceConnection();
        }

        public void InitServiceConnection()
        {
            // DetectPort throws if the registry value is missing, which aborts the connection
            // attempt.
            DetectPort();
            var address = IPAddress.Loopback;
            // A fresh GUID gives each connection attempt, including each reconnect, a distinct
            // local peer id.
            var peerSuffix = Guid.NewGuid().ToString();
            _sockets.ConnectClient("App-" + peerSuffix, address.ToString(), _currentPort);
        }

        public void Stop()
        {
            try
            {
                _sockets.Stop();
            }
            catch (Exception ex)
            {
                BaseProcess.Logger.WriteLog(ex.Message + Environment.NewLine, true);
                BaseProcess.Logger.WriteLog(string.Format("Full Stacktrace: {0}", ex), true);
            }
        }

        private void DetectPort()
        {
            // Only the first call reads the registry, so reconnects reuse the cached port even if
            // the stored value later changes.
            if (_currentPort != 0)
            {
                return;
            }

            // The 64-bit view is opened explicitly so a 32-bit process still reads the native key,
            // and a missing subkey yields null through ?. instead of throwing.
            var port = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(LauncherKeyPath, false)?.GetValue(ServicePortValueName);
            if (port == null)
            {
                BaseProcess.Logger.WriteLog("Cannot retrieve Launcher service port number", true);
                throw new Exception();
            }

            // Going through ToString accepts either a DWORD or a string value, so for example
            // "5000" becomes 5000, while non-numeric text throws FormatException.
            _currentPort = Convert.ToInt32(port.ToString());
        }

        public Task<bool> SendSetSideloadMode()
        {
            return Task.Run(() =>
            {
                using (var sideloadModeSetEvent = new AutoResetEvent(false))
                {
                    EventHandler sideloadModeSet = (o, e) => sideloadModeSetEvent.Set();
                    // The handler is attached before sending so that a fast reply cannot be
                    // missed. It is detached after the wait so later replies do not signal a
                    // disposed event.
                    _serviceListener.OnSideloadModeSet += sideloadModeSet;
                    _sockets.Send(ServicePeerId, LauncherServiceCmd.SET_SIDELOADMODE, _tea.Encrypt(SetSideloadMessage), true);
                    var signaled = sideloadModeSetEvent.WaitOne(CallTimeout);
                    _serviceListener.OnSideloadModeSet -= sideloadModeSet;
                    // The result is true if the service confirmed within 30 s and false on
                    // timeout.
                    return signaled;
                }
            });
        }

        public Task<ProvisionPackageResult> SendProvisionPackage(string packagePath, string version)
        {
            return Task.Run(() =>
            {
                using (var provisionDoneEvent = new AutoResetEvent(false))
                {
                    var ok = false;
                    // The handler stores the service's verdict before setting the event, so ok is
                    // current once WaitOne returns.
                    EventHandler<bool> provisionDone = (o, success) =>
                    {
                        ok = success;
                        provisionDoneEvent.Set();
                    };

                    _serviceListener.OnProvisionPackage += provisionDone;

                    try
                    {
                        // The payload joins path and version with "$", so "pkg.msix" and "1.2"
                        // become "pkg.msix$1.2".
                        var data = packagePath + "$" + version;
                        _sockets.Send(ServicePeerId, LauncherServiceCmd.PROVISION_PACKAGE, _tea.Encrypt(data), true);
                        if (!provisionDoneEvent.WaitOne(ProvisionCallTimeout))
                        {
                            return ProvisionPackageResult.TimedOut;
                        }

                        return ok ? ProvisionPackageResult.Provisioned : ProvisionPackageResult.ServiceError;
                    }
                    finally
                    {
                        // The handler is detached in finally, so a timeout or a throwing Send
                        // still removes it.
                        _serviceListener.OnProvisionPackage -= provisionDone;
                    }
                }
            });
        }

        public Task<bool> SendRestoreSideloadMode()
        {
            return Task.Run(() =>
            {
                using (var sideloadModeRestoredEvent = new AutoResetEvent(false))
                {
                    // This follows the same subscribe, send, wait and unsubscribe order as
                    // SendSetSideloadMode.
                    EventHandler sideloadModeRestored = (o, e) => sideloadModeRestoredEvent.Set();
                    _serviceListener.OnSideloadModeRestored += sideloadModeRestored;
                    _sockets.Send(ServicePeerId, LauncherServiceCmd.RESTORE_SIDELOADMODE, _tea.Encrypt(RestoreSideloadMessage), true);
                    var signaled = sideloadModeRestoredEvent.WaitOne(CallTimeout);
                    _serviceListener.OnSideloadModeRestored -= sideloadModeRestored;
                    return signaled;
                }
            });
        }

        /// <summary>
        /// Translates socket callbacks into the events the request methods wait on, and keeps the
        /// owner's peer id in sync with the connection state.
        /// </summary>
        private class ServiceListener : ISocketServerListener
        {
            private readonly ServiceMessages _serviceMessages;

            public event EventHandler OnSideloadModeSet;
            public event EventHandler OnSideloadModeRestored;
            public event EventHandler<bool> OnProvisionPackage;

            public ServiceListener(ServiceMessages serviceMessages)
            {
                _serviceMessages = serviceMessages;
            }

            public void ServerStatus(bool ready)
            {
            }

            public void SocketReceive(string peerId, LauncherPacket packet)
            {
                try
                {
                    // Every reply is parsed as UTF-8 JSON, even for commands that only signal. A
                    // parse failure is caught and logged, which leaves the waiting request to time
                    // out.
                    var json = Encoding.UTF8.GetString(packet.Data);
                    var result = DeserializeData(json);
                    // Commands outside these three cases are ignored.
                    switch ((LauncherServiceCmd)packet.Cmd)
                    {
                        case LauncherServiceCmd.SET_SIDELOADMODE:
                            OnSideloadModeSet?.Invoke(this, null);
                            break;
                        case LauncherServiceCmd.RESTORE_SIDELOADMODE:
                            OnSideloadModeRestored?.Invoke(this, null);
                            break;
                        case LauncherServiceCmd.PROVISION_PACKAGE:
                            // Only the exact string "ok" counts as success, so "OK" or an empty
                            // status becomes ServiceError.
                            OnProvisionPackage?.Invoke(this, result.Status == "ok");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    BaseProcess.Logger.WriteLog(ex.Message + Environment.NewLine, true);
                    BaseProcess.Logger.WriteLog(string.Format("Full Stacktrace: {0}", ex), true);
                }
            }

            public SocketCmdResult DeserializeData(string json)
            {
                var result = new SocketCmdResult();
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    // The result is null if the deserialized object is not a SocketCmdResult, and
                    // the caller would then fail on result.Status inside the catch.
                    result = new DataContractJsonSerializer(result.GetType()).ReadObject(stream) as SocketCmdResult;
                }
                return result;
            }

            public void SocketStatus(string peerId, bool connected)
            {
                if (connected)
                {
                    _serviceMessages.ServicePeerId = peerId;
                    return;
                }

                // On disconnect the id is cleared first, so requests do not target a stale peer.
                // Reconnecting reuses the cached port.
                _serviceMessages.ServicePeerId = null;
                _serviceMessages.Reconnect();
            }

            [DataContract]
            internal class SocketCmdResult
            {
                [DataMember]
                public string Status = string.Empty;

                [DataMember]
                public string Content = string.Empty;
            }
        }
    }
}

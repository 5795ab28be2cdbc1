/*
 * Keeps a socket client connection from this app to the local background service and sends it
 * encrypted text commands. ServiceListener stores the connected peer id in
 * ServiceMessages.ServicePeerId. On disconnect it clears that id and calls Reconnect, which reuses
 * the port saved by the last InitServiceConnection, so that call has to come first. Each command
 * string is encrypted with the ITEA instance and sent to ServicePeerId.
 */
using System.Net;

using Spot.Sockets;

namespace KioskStarter;

internal class ServiceListener : ISocketServerListener
{
    private readonly ServiceMessages _serviceMessages = null;
    private readonly Serilog.ILogger _log = Serilog.Log.ForContext<ServiceListener>();
    public ServiceListener(ServiceMessages serviceMessages)
    {
        _serviceMessages = serviceMessages;
    }

    public void ServerStatus(bool ready)
    {
    }

    public void SocketReceive(string peerId, LauncherPacket packet)
    {
    }

    public void SocketStatus(string peerId, bool connected)
    {
        _log.Debug("STATUS: {PeerId}:{IsConnected}", peerId, connected);
        if (connected)
        {
            _serviceMessages.ServicePeerId = peerId;
        }
        else
        {
            _serviceMessages.ServicePeerId = null;
            // Reconnects on the last port under a new peer name, so each drop starts a fresh
            // client connection.
            _serviceMessages.Reconnect();
            return;
        }
    }
}

internal class ServiceMessages : IServiceMessages
{
    public string ServicePeerId { get; set; }
    private readonly Spot.Common.ITEA _tea;
    private readonly Spot.Sockets.ISocketServer _sockets;
    private readonly ServiceListener _serviceListener;
    private readonly IProcesses _processes;
    /// <summary>
    /// Stays 0 until InitServiceConnection runs; Reconnect uses whatever value is here.
    /// </summary>
    private int _currentPort;
    private readonly Serilog.ILogger _log = Serilog.Log.ForContext<ServiceMessages>();

    public ServiceMessages()
    {
        _tea = new Spot.Common.TEA("Please enter here your installer code");

        _serviceListener = new ServiceListener(this);

        // This constructor passes the listener to the SocketServer constructor, while the
        // injectable constructor registers it with AddListener instead.
        _sockets = new SocketServer(new Spot.Common.Wrappers.SpotSocketsLoggerWrapper(), _serviceListener);

        _processes = new Processes();
    }

    public ServiceMessages(ISocketServer socketServer, Spot.Common.ITEA tea, IProcesses processes)
    {
        _tea = tea;

        _sockets = socketServer;

        _serviceListener = new ServiceListener(this);
        _sockets.AddListener(_serviceListener);

        _processes = processes;
    }

    public void Reconnect()
    {
        _log.Warning("Reconnect() Connection with service has lost, reconnecting..");
        InitServiceConnection(_currentPort);
    }

    public void InitServiceConnection(int port)
    {
        _currentPort = port;

        var ip = IPAddress.Loopback;
        // A new GUID on every call gives each connection attempt its own client name, "App-"
        // followed by the GUID text.
        Guid peerGuid = Guid.NewGuid();
        _sockets.ConnectClient("App-" + peerGuid.ToString(), ip.ToString(), port);
        _log.Information("SpotService port {port}", port);
    }

    public void SendDisableKiosk()
    {
        _log.Debug("Sending KeepAlive to disable kiosk mode");

        bool state = false;
        string userName = Environment.UserName;
        string appName = _processes.GetLauncherAppName();
        bool alwaysShowTaskBar = true;
        // Fields are joined with '$'. Bools interpolate as True and False, which gives
        // KeepAlive$False$<user>$<app>$True.
        var cmd = $"KeepAlive${state}${userName}${appName}${alwaysShowTaskBar}";
        // ServicePeerId is set only when the listener sees a connection, so this relies on the
        // connection having come up.
        _sockets.Send(ServicePeerId, LauncherServiceCmd.KEEP_ALIVE, _tea.Encrypt(cmd), false);
    }

    public void Reboot()
    {
        _log.Debug("Asking to reboot!");
        var cmd = "Reboot";
        _sockets.Send(ServicePeerId, LauncherServiceCmd.REBOOT, _tea.Encrypt(cmd), false);
    }
}

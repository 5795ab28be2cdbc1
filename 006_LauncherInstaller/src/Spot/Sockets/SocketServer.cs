/*
 * Accepts TCP peers on a port the system picks and also dials out to peers on request, giving each
 * connection its own PeerThread with this server as its IPeerListener. PeerThreads report connect,
 * disconnect and received packets back here. The server keeps registered threads in a dictionary
 * keyed by peer id and fans every event out to its ISocketServerListener list. StartServer runs
 * the accept loop on a long-running task, and Stop closes the listening socket, stops all
 * registered peers and reports them and the server as down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Spot.Sockets
{
    /// <summary>
    /// TCP server that accepts peer connections and forwards their status and packets to listeners
    /// </summary>
    public class SocketServer : IPeerListener, ISocketServer
    {
        readonly ISpotSocketsLogger log;

        // When started
        private Task ServerBackgroundTask;

        // Cancel request when is closing
        private CancellationTokenSource ResolveCancellationTokenSource;

        // The data server port listener.
        private ISocket ServerSocket;

        private readonly SocketFactory SocketFactory;
        private readonly PeerThreadFactory PeerThreadFactory;

        /// <summary>
        /// Zero until ServerThread binds; it is set before listeners get ServerStatus(true), so
        /// read it after that event.
        /// </summary>
        public int Port;

        private readonly String LocalPeerId;

        /// <summary>
        /// A plain list that may hold the same listener twice; each copy receives every event.
        /// </summary>
        private readonly List<ISocketServerListener> ListenersList;

        // Connected peers by peerId
        private readonly ConcurrentDictionary<string, PeerThread> ConnectedPeersDict;

        /// <summary>
        /// Convenience constructor that uses a fresh GUID as this side's peer id.
        /// </summary>
        public SocketServer(ISpotSocketsLogger logger, ISocketServerListener listener) :
            this(logger, listener, Guid.NewGuid().ToString(), new SocketFactory(), new PeerThreadFactory(), new ConcurrentDictionary<string, PeerThread>())
        { }

        public SocketServer(ISpotSocketsLogger logger, ISocketServerListener listener, string localPeerId, SocketFactory socketFactory, PeerThreadFactory peerThreadFactory, ConcurrentDictionary<string, PeerThread> connectedPeersDict)
        {
            log = logger.ForContext<SocketServer>();

            this.LocalPeerId = localPeerId;
            this.SocketFactory = socketFactory;
            this.PeerThreadFactory = peerThreadFactory;
            this.ConnectedPeersDict = connectedPeersDict;

            ListenersList = new List<ISocketServerListener>();
            ListenersList.Add(listener);
        }

        /// <summary>
        /// A duplicate only triggers a warning and is still added, so that listener will get each
        /// event twice.
        /// </summary>
        public void AddListener(ISocketServerListener listener)
        {
            if (ListenersList.Contains(listener))
            {
                log.Warning("Adding a listener that already exists");
            }

            ListenersList.Add(listener);
        }

        /// <summary>
        /// Sends a command with its data to a connected peer
        /// </summary>
        public virtual bool Send(string peerId, byte cmd, byte[] data, bool pause = false)
        {
            // Returns false for an empty id or for a peer not yet registered. The pause request is
            // applied before the bytes go out, so a slow reply cannot trip the timeout. With pause
            // false, it releases one level of pause or, when none is held, restarts the timeout.
            if (string.IsNullOrEmpty(peerId))
            {
                log.Error("[Send] Does not exists an valid peerId:{PeerId}", peerId);
                return false;
            }

            PeerThread peerThread = null;
            ConnectedPeersDict.TryGetValue(peerId, out peerThread);
            if (peerThread == null)
            {
                log.Error("[Send] Does not exists a peer with peerId:{PeerId}", peerId);
                return false;
            }

            peerThread.PausePinger(pause);
            return peerThread.Send(cmd, data);
        }

        /// <summary>
        /// Overload to send commands as LauncherServiceCmd (<seealso cref="LauncherServiceCmd"/>)
        /// </summary>
        public virtual bool Send(string peerId, LauncherServiceCmd cmd, byte[] data, bool pause = false)
        {
            return Send(peerId, (byte)cmd, data, pause);
        }

        // Pauses or resumes the ping timeout of a connected peer
        public void PausePinger(string peerId, bool pause)
        {
            // Same lookup rules as Send: empty or unknown ids are logged and ignored.
            if (string.IsNullOrEmpty(peerId))
            {
                log.Error("[PausePinger] Does not exists an valid peerId:{PeerId}", peerId);
                return;
            }

            PeerThread peerThread = null;
            ConnectedPeersDict.TryGetValue(peerId, out peerThread);
            if (peerThread == null)
            {
                log.Error("[PausePinger] Does not exists a peer with peerId:{PeerId}", peerId);
                return;
            }

            peerThread.PausePinger(pause);
        }
        /// <summary>
        /// Dials out only when no thread is registered under peerId. The thread connects in its
        /// constructor, so connection failures surface here as exceptions and are logged, never
        /// rethrown. The peer enters the dictionary later, through the PeerStatus callback from
        /// SendHello.
        /// </summary>
        public virtual void ConnectClient(string peerId, string ip, int port)
        {
            PeerThread peerThread = null;
            // Check if it has been already connected..
            ConnectedPeersDict.TryGetValue(peerId, out peerThread);
            if (peerThread != null)
            {
                log.Warning("We've already connected by the same techId, discarding. peerId:{PeerId}, IP:{IP}:{Port}", peerId, ip, port);
                return;
            }
            try
            {
                peerThread = PeerThreadFactory.GetPeerThread(log, LocalPeerId, peerId, ip, port, this);
                // Start runs before SendHello, so the reader is already waiting when the peer's
                // first frame arrives.
                peerThread.Start();
                peerThread.SendHello();
            }
            catch (System.Net.Sockets.SocketException se)
            {
                if (se.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
                {
                    log.Warning(se, $"Connection refused for peerId:{peerId}, IP:{ip}:{port}");
                }
                else
                {
                    log.Warning(se, $"Socket error ({se.SocketErrorCode}) connecting peerId:{peerId}, IP:{ip}:{port}");
                }
            }
            catch (Exception e)
            {
                log.Error(e, $"Unexpected error connecting peerId:{peerId}, IP:{ip}:{port}");
            }
        }

        public virtual void StartServer()
        {
            // A non-null source means the server is running; a second call only logs.
            if (ResolveCancellationTokenSource == null)
            {
                ResolveCancellationTokenSource = new CancellationTokenSource();

                // Passed to the executing Task allowing us to cancel it if needed
                CancellationToken token = ResolveCancellationTokenSource.Token;

                ServerBackgroundTask = Task.Factory.StartNew(() => { ServerThread(token); }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                log.Warning("Started!");
            }
            else
            {
                log.Warning("Starting but already started!");
            }
        }


        /// <summary>
        /// Closing..
        /// </summary>
        public virtual void Stop()
        {
            // Closing the listening socket makes the blocked Accept throw, which ends
            // ServerThread. That thread's own final Stop then finds the source null and returns
            // early.
            if (ServerSocket != null)
            {
                ServerSocket.Close();
            }

            if (ResolveCancellationTokenSource == null)
            {
                log.Warning("Stopping something not started!");
                return;
            }
            ResolveCancellationTokenSource.Cancel(); // Sends cancel request to the server task
            ResolveCancellationTokenSource.Dispose();
            ResolveCancellationTokenSource = null;

            // Each registered peer is stopped and reported down to every listener here, then the
            // dictionary is emptied.
            foreach (PeerThread peerThread in ConnectedPeersDict.Values)
            {
                peerThread.Stop();

                // and notify each disconnection
                if (ListenersList.Count == 0)
                {
                    log.Error("Stopping peer and there's no listener for the stop.");
                }
                else
                {
                    foreach (ISocketServerListener listener in ListenersList)
                    {
                        listener.SocketStatus(peerThread.PeerId, false);
                    }
                }
            }
            ConnectedPeersDict.Clear();

            // and notify the server status
            ServerStatusChanged(false);
        }


        /// <summary>
        /// Binds to port 0 so the system chooses a free port, publishes it in Port, listens with a
        /// backlog of 2 and announces readiness. Each accepted socket gets NoDelay and a started
        /// inbound PeerThread, which is not tracked until a frame reveals its peer id. Any exit,
        /// usually the exception from a closed listening socket, falls through to teardown and
        /// Stop.
        /// </summary>
        private void ServerThread(CancellationToken token)
        {
            try
            {
                // Start TCP_Listener
                ServerSocket = SocketFactory.GetServerSocket(0);
                Port = ((IPEndPoint)ServerSocket.LocalEndPoint).Port;

                ServerSocket.Listen(2);
                ServerStatusChanged(true);
                log.Debug("READY!, Listening for connections..");

                while (!token.IsCancellationRequested)
                {
                    if (ServerSocket == null)
                    {
                        log.Error("Server socket was null! breaking");
                        break;
                    }

                    // The Accept() method blocks the calling thread until a connection is pending
                    ISocket clientSocket = ServerSocket.Accept();
                    log.Debug("New client connected: {ClientSocket}", clientSocket);

                    // Disable Nagle's algorithm
                    clientSocket.NoDelay = true;
                    PeerThreadFactory.GetPeerThread(log, clientSocket, LocalPeerId, this).Start();
                }
            }
            catch (Exception e)
            {
                if (e.Message.Equals("Socket closed"))
                {
                    log.Warning("Socket closed");
                }
                else if (!e.Message.Equals("Test finished"))
                {
                    log.Warning("Finished by exception!", e);
                }
            }
            finally
            {
                try
                {
                    // ServerSocket may already have been closed by Stop; the disposed case is
                    // ignored.
                    if (ServerSocket != null)
                    {
                        // stop further receives or sends
                        ServerSocket.Shutdown(SocketShutdown.Both);
                        ServerSocket.Close();
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }

            Stop();
        }

        /// <summary>
        /// Keeps the dictionary in step with PeerThread reports, then relays the status to
        /// listeners. On connect, the first thread for an id is stored and a later one is not,
        /// though listeners are still told. On disconnect, only the stored instance is removed.
        /// Example: A is registered as X and a second connection B also says X; B is never stored,
        /// and when B ends, the check below sees B ≠ A and returns, leaving A in place.
        /// </summary>
        public void PeerStatus(PeerThread peer, bool connected)
        {
            log.Debug("Adding as {Status} new peer {PeerDetails}", connected, peer.ToString());

            PeerThread peerThread = null;
            ConnectedPeersDict.TryGetValue(peer.PeerId, out peerThread);
            if (connected)
            {
                if (peerThread == null)
                {
                    // Adding only when it's the first time
                    ConnectedPeersDict[peer.PeerId] = peer;
                }
                else
                {
                    log.Warning("Receiving a new connected status from a PeerThread we've already on the list. Disconnect is missing?");
                }
            }
            else if (peerThread == null)
            {
                log.Warning("We haven't a PeerThread but receiving a disconnect :O");
            }
            else if (peerThread != peer)
            {
                // A second connection under a registered peerId was never added, so its end
                // leaves the registered peer and its listeners alone.
                log.Warning("Ignoring the disconnect of a duplicate connection for peerId:{PeerId}", peer.PeerId);
                return;
            }
            else
            {
                PeerThread thread = null;
                ConnectedPeersDict.TryRemove(peer.PeerId, out thread);
                // TryRemove misses if another thread removed the entry after the lookup above,
                // such as Stop clearing the dictionary.
                if (thread == null)
                {
                    log.Error("Removing an entry on peerThreadList but is not on ConnectedDict, makes not sense at all!");
                }
            }

            // Send status to all listeners
            if (ListenersList.Count == 0)
            {
                log.Error("Receiving status change from one peer but there's no listener for it.");
            }
            else
            {
                foreach (ISocketServerListener listener in ListenersList)
                {
                    listener.SocketStatus(peer.PeerId, connected);
                }
            }
        }

        /// <summary>
        /// Relays every dispatched data packet to all listeners in list order, tagged with the
        /// sender's id.
        /// </summary>
        public void PeerReceive(PeerThread peer, LauncherPacket packet)
        {
            log.Debug("Receiving packet! from: {PeerId}: {Packet}", peer.PeerId, packet);

            // Send status to all..
            if (ListenersList.Count == 0)
            {
                log.Error("Receiving data from one peer but there's no listener for it.");
            }
            else
            {
                foreach (ISocketServerListener listener in ListenersList)
                {
                    listener.SocketReceive(peer.PeerId, packet);
                }
            }
        }

        /// <summary>
        /// Called with true once the server is listening and with false from Stop.
        /// </summary>
        public void ServerStatusChanged(bool ready)
        {
            // Send status to all..
            if (ListenersList.Count == 0)
            {
                log.Warning("Server have changed its status but there's no listener for it.");
            }
            else
            {
                foreach (ISocketServerListener listener in ListenersList)
                {
                    listener.ServerStatus(ready);
                }
            }
        }
    }
}

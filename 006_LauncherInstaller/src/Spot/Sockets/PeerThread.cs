/*
 * Runs one TCP connection to a peer, in either direction. A long-running task reads LauncherPacket
 * frames, answers PING with PONG, and hands data packets and connect or disconnect events to an
 * IPeerListener. A separate pinger task sends a PING halfway through PINGER_TIMEOUT and calls Stop
 * unless a PONG or data frame restarts it first; PausePinger keeps a nested count that suspends
 * that timeout. Stop, ResetPinger and the send paths share the socket and two cancellation
 * sources, guarded by _stopLock and _sendLock. Inbound threads learn PeerId from the first packet,
 * while outbound ones get it in the constructor and announce themselves with SendHello.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

namespace Spot.Sockets
{
    public class PeerThread
    {
        readonly ISpotSocketsLogger log;

        /// <summary>
        /// A constant switch; while true, PING and PONG frames are consumed in Run and never reach
        /// the listener. With PINGER_TIMEOUT at 10000 ms, Pinger sends its PING after 5000 ms and
        /// gives the peer another 5000 ms to answer.
        /// </summary>
        private static readonly bool USE_PINGER = true;
        // 10 seconds
        public static readonly long PINGER_TIMEOUT = 1_000 * 10;

        /// <summary>
        /// Remote address text, read once from the socket's RemoteEndPoint at construction and used
        /// in ToString and logs.
        /// </summary>
        public readonly String IP;

        /// <summary>
        /// Stays null for an inbound connection until a packet carrying a FromPeerId arrives; Run
        /// fills it once and never changes it.
        /// </summary>
        public String PeerId { get; private set; }

        private readonly String LocalPeerId;

        /// <summary>
        /// Non-null exactly while the thread is started and not stopped. Start creates it and Stop
        /// cancels and clears it, and ResetPinger and SendHello treat it as the running flag.
        /// </summary>
        private CancellationTokenSource PeerThreadCancellationTokenSource;

        /// <summary>
        /// Set to null by Stop, after which Send returns false.
        /// </summary>
        private ISocket ClientSocket;

        private readonly IPeerListener Callback;

        // Counts nested pause requests; while paused a missing PONG
        // doesn't close the connection
        private int _pausePingerCount = 0;
        private readonly object _pausePingerCountLock = new object();
        /// <summary>
        /// True from the first nested pause until the count drops back to zero; Pinger reads it to
        /// decide whether a missed PONG closes the connection.
        /// </summary>
        public bool PingerPaused { get; private set; } = false;


        /// <summary>
        /// Restarts the pinger only when the count reaches or leaves zero. From 0, pause true gives
        /// count 1, sets PingerPaused and restarts; a second pause gives 2 with no restart. Two
        /// unpauses go 2→1, then 1→0, and only the last clears PingerPaused and restarts. An
        /// unpause at 0 stays at 0 but still restarts the timer, so a send with pause false also
        /// extends the timeout.
        /// </summary>
        public void PausePinger(bool pause = false)
        {
            lock (_pausePingerCountLock)
            {
                log.Debug($"PausePinger stopping ping from timing out {pause} {_pausePingerCount}");
                bool needsReset = false;
                if (pause)
                {
                    needsReset = _pausePingerCount == 0;
                    _pausePingerCount++;
                }
                else
                {
                    // Clamped at zero, so extra unpauses cannot drive the count negative.
                    if (_pausePingerCount > 0) _pausePingerCount--;
                    needsReset = _pausePingerCount == 0;

                }
                if (needsReset)
                {
                    PingerPaused = pause;
                    ResetPinger();
                }
            }
        }

        /// <summary>
        /// Serialises Stop against ResetPinger, so a pinger is never started on a source that Stop
        /// is clearing.
        /// </summary>
        private readonly object _stopLock = new object();
        // Sends come from callers and from the pinger; one at a time keeps their frames whole.
        private readonly object _sendLock = new object();
        /// <summary>
        /// Replaced on every ResetPinger; cancelling the old source ends the previous Pinger task
        /// during its delay.
        /// </summary>
        private CancellationTokenSource PingerCancellationTokenSource;

        // Creating a socket and receive packages and dispatching a disconnect when this is closed.
        public PeerThread(ISpotSocketsLogger logger, ISocket socket, string localPeerId, IPeerListener callback)
        {
            // Inbound side: the socket is already connected, so IP comes straight from
            // RemoteEndPoint while PeerId stays null until Run reads a frame.
            log = logger.ForContext<PeerThread>();

            ClientSocket = socket;
            Callback = callback;
            IP = ((IPEndPoint)ClientSocket.RemoteEndPoint).Address.ToString();
            LocalPeerId = localPeerId;
        }

        // Creating an outbound socket to send
        public PeerThread(ISpotSocketsLogger logger, String localPeerId, string peerId, String ipString, int port, IPeerListener callback)
            : this(logger, new SocketFactory(), localPeerId, peerId, ipString, port, callback)
        { }

        /// <summary>
        /// Outbound side: the factory returns a connected socket, so a refused connection throws
        /// from here before any thread starts; SocketServer.ConnectClient catches it.
        /// </summary>
        public PeerThread(ISpotSocketsLogger logger, SocketFactory socketFactory, String localPeerId, string peerId, String ipString, int port, IPeerListener callback)
        {
            log = logger.ForContext<PeerThread>();

            ClientSocket = socketFactory.GetClientSocket(ipString, port);
            Callback = callback;
            IP = ((IPEndPoint)ClientSocket.RemoteEndPoint).Address.ToString();
            LocalPeerId = localPeerId;
            PeerId = peerId;
        }

        /// <summary>
        /// Frames cmd and data with LocalPeerId as sender and writes the buffer under _sendLock, so
        /// it cannot interleave with a PING or PONG. Returns false when Stop has cleared the socket
        /// or when framing or sending throws; the exception is logged, not rethrown.
        /// </summary>
        public bool Send(byte cmd, byte[] data)
        {
            try
            {
                LauncherPacket packet = new LauncherPacket(log, cmd, LocalPeerId, data);
                byte[] buffer = packet.GetBytes();

                if (ClientSocket == null)
                {
                    return false;
                }

                lock (_sendLock) ClientSocket.Send(buffer);
                return true;
            }
            catch (Exception e)
            {
                log.Error(e, "Exception Sending bytes..{message}", e.Message);
            }
            return false;
        }

        /// <summary>
        /// Can be called repeatedly from the reader, the pinger or a caller, because each resource
        /// is released once and its field cleared under _stopLock. The socket goes first, then the
        /// pinger, then the read token. Run checks that token only between frames.
        /// </summary>
        public void Stop()
        {
            log.Information("Connection ends, disposing..");
            lock (_stopLock)
            {
                if (ClientSocket != null)
                {
                    try
                    {
                        // Shutdown on an already reset or disposed socket throws; those cases are
                        // expected during teardown and logged at debug level only.
                        ClientSocket.Shutdown(SocketShutdown.Both);
                    }
                    catch (SocketException se)
                    {
                        log.Debug("Shutdown() during cleanup: {ExType} {Message}", se.GetType().Name, se.Message);
                    }
                    catch (ObjectDisposedException ode)
                    {
                        log.Debug("Shutdown() during cleanup: {ExType} {Message}", ode.GetType().Name, ode.Message);
                    }
                    catch (Exception e)
                    {
                        log.Warning(e, "Unexpected exception in Shutdown() during cleanup");
                    }
                    try
                    {
                        ClientSocket.Close();
                    }
                    catch (ObjectDisposedException ode)
                    {
                        log.Debug("Close() during cleanup: {ExType} {Message}", ode.GetType().Name, ode.Message);
                    }
                    catch (Exception e)
                    {
                        log.Warning(e, "Unexpected exception in Close() during cleanup");
                    }
                    finally
                    {
                        // Cleared even when Close throws, so a second Stop skips the socket block.
                        ClientSocket = null;
                    }
                }

                // Stop the pinger when we close the stream (prevents calling again Stop when pinger fails)
                if (PingerCancellationTokenSource != null)
                {
                    PingerCancellationTokenSource.Cancel();
                    PingerCancellationTokenSource.Dispose();
                    PingerCancellationTokenSource = null;
                }

                // Reached on a second Stop, or when Stop runs before Start; the socket and pinger
                // have still been released above.
                if (PeerThreadCancellationTokenSource == null)
                {
                    log.Information("Stop called, but peer thread is already stopped.");
                    return;
                }

                PeerThreadCancellationTokenSource.Cancel();
                PeerThreadCancellationTokenSource.Dispose();
                PeerThreadCancellationTokenSource = null;
            }
        }



        /// <summary>
        /// Runs the read loop on a long-running task because it blocks on the socket; a second
        /// Start while running only logs. The continuation runs only when that task faults, and
        /// logs the exception.
        /// </summary>
        public void Start()
        {
            if (PeerThreadCancellationTokenSource == null)
            {
                PeerThreadCancellationTokenSource = new CancellationTokenSource();
                CancellationToken token = PeerThreadCancellationTokenSource.Token;

                Task.Factory.StartNew(
                    () => { Run(token); }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default
                ).ContinueWith(
                    t => { log.Error(t.Exception, $"Unhandled exception in PeerThread.Run"); },
                    CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default
                );
                log.Warning("Started!");
            }
            else
            {
                log.Warning("Starting but already started!");
            }
        }

        /// <summary>
        /// Reads frames until the token is cancelled or a read throws. Whatever ends the loop,
        /// finally calls Stop and then reports disconnected, so each run of this loop ends with one
        /// PeerStatus(false).
        /// </summary>
        private void Run(CancellationToken token)
        {
            try
            {
                log.Warning($"Going to read the stuff!!");
                while (!token.IsCancellationRequested)
                {
                    // Blocks until a whole frame has been read or the connection fails.
                    LauncherPacket packet = LauncherPacket.CreateFrom(ClientSocket, log);

                    // Mark the first packet..
                    if (PeerId == null)
                    {
                        // Only inbound threads enter here, since outbound ones got PeerId in the
                        // constructor; if a frame has no FromPeerId, the check repeats on the next
                        // frame.
                        PeerId = packet.FromPeerId;
                        if (PeerId != null)
                        {
                            // Start the pinger once we've found out who's on the other side..
                            ResetPinger();
                            // Registers this thread with the listener under the learned id; until
                            // then, data frames are not dispatched.
                            Callback.PeerStatus(this, true);
                        }
                    }

                    // Don't dispatch answers to others..
                    if (USE_PINGER)
                    {
                        // A PING is answered at once with its own payload echoed back and is not
                        // dispatched.
                        if (LauncherPacket.PING == packet.Cmd)
                        {
                            // We already know who is on the other side
                            SendPONG(packet.Data);
                            continue;
                        }
                        else if (LauncherPacket.PONG == packet.Cmd)
                        {
                            // Restarting the timer cancels the waiting Pinger before its second
                            // delay ends, so the connection is kept.
                            ResetPinger();
                            continue;
                        }
                    }

                    // Going to dispatch the package..
                    if ((PeerId != null) && (packet.Data.Length != 0))
                    {
                        // Empty-payload frames such as HELLO are never dispatched. A data frame
                        // that arrives while paused counts as the reply to one paused send and
                        // lowers the count by one; otherwise it just restarts the timer.
                        if (PingerPaused)
                        {
                            PausePinger();
                        }
                        else
                        {
                            ResetPinger();
                        }
                        Callback.PeerReceive(this, packet);
                    }
                }


            }
            catch (Exception e)
            {
                // The socket-closed and test-finished messages are expected endings and get a
                // short log; anything else is logged with the exception.
                if (e.Message.Equals("Socket closed"))
                {
                    log.Warning("Socket closed");
                }
                else if (!e.Message.Equals("Test finished"))
                {
                    log.Warning(e, "Finished by exception!");
                }
            }
            finally
            {
                // Stop runs before the callback, so the listener hears of the disconnect only
                // after the socket and tokens are released.
                Stop();
                Callback.PeerStatus(this, false);
            }
        }

        /// <summary>
        /// Starts the reader if needed, then sends HELLO with an empty payload; the peer learns our
        /// id from the frame header. On success it reports this thread as connected, which is what
        /// adds an outbound peer to the server's dictionary, and arms the pinger. If the send
        /// fails, it returns false without reporting.
        /// </summary>
        public bool SendHello()
        {
            // If closing/closed
            if (PeerThreadCancellationTokenSource == null)
            {
                log.Warning("The thread hasn't started before calling sendHello(), starting it..");
                Start();
            }

            // Sending a packet with just the HELLO command lets the other side
            // know who is connecting to the server
            if (Send(LauncherPacket.HELLO, new byte[] { }))
            {
                Callback.PeerStatus(this, true);

                ResetPinger();

                return true;
            }
            return false;
        }

        // Sends a PING and closes the connection if no PONG resets it in time

        private async Task Pinger(CancellationToken token)
        {
            // A PONG, a data frame or Stop cancels the token during a delay; the delay then throws
            // OperationCanceledException, which the filter below swallows.
            try
            {
                await Task.Delay((int)(PINGER_TIMEOUT / 2), token).ConfigureAwait(false);
                // The payload is the current Unix time in seconds as ASCII text, which the peer
                // echoes back in its PONG.
                string timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString();
                SendPING(Encoding.ASCII.GetBytes(timestamp));
                await Task.Delay((int)(PINGER_TIMEOUT / 2), token).ConfigureAwait(false);

                // Reaching here means nothing reset the timer. While paused, the connection is
                // kept and the task simply ends, leaving no timer until the next reset.
                if (!PingerPaused && !token.IsCancellationRequested)
                {
                    log.Warning($"No PONG was received. {PeerId} was disconnected by timeout! (after {PINGER_TIMEOUT} millis)");
                    Stop();
                    return;
                }
                else if (PingerPaused)
                {
                    log.Warning($"No PONG was received. {PeerId} but Pinger was paused! (after {PINGER_TIMEOUT} millis)");
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        }

        /// <summary>
        /// Cancels any running Pinger and starts a fresh one, giving the peer another full
        /// PINGER_TIMEOUT. Does nothing before Start or after Stop, so a stopped connection is
        /// never pinged.
        /// </summary>
        private void ResetPinger()
        {
            if (!USE_PINGER)
                return;

            lock (_stopLock)
            {
                if (PeerThreadCancellationTokenSource == null)
                {
                    return;
                }
                if (PingerCancellationTokenSource != null)
                {
                    PingerCancellationTokenSource.Cancel();
                    PingerCancellationTokenSource.Dispose();
                    PingerCancellationTokenSource = null;
                }

                // Create a new instance on demand
                PingerCancellationTokenSource = new CancellationTokenSource();
                var token = PingerCancellationTokenSource.Token;
                // Fire-and-forget. The filter logs real failures but not the cancellation that a
                // later reset or Stop causes.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Pinger(token).ConfigureAwait(false);
                    }
                    catch (Exception e) when (!(e is OperationCanceledException) || !token.IsCancellationRequested)
                    {
                        log.Error(e, "Exception in Pinger.");
                    }
                }, token);
            }
        }

        // SENDING AS A PING CHECKFRAME
        private bool SendPONG(byte[] mark)
        {
            // Echoes the PING payload back as a PONG frame under _sendLock; failures are logged
            // and return false.
            try
            {
                LauncherPacket packet = new LauncherPacket(log, LauncherPacket.PONG, LocalPeerId, mark);
                byte[] buffer = packet.GetBytes();

                lock (_sendLock) ClientSocket.Send(buffer);
                return true;
            }
            catch (Exception e)
            {
                log.Error(e, "Exception Sending PONG..");
            }
            return false;
        }
        /// <summary>
        /// Uses the same framing with the PING command. Pinger ignores the result, so a failed PING
        /// simply runs into the timeout.
        /// </summary>
        private bool SendPING(byte[] mark)
        {
            try
            {
                LauncherPacket packet = new LauncherPacket(log, LauncherPacket.PING, LocalPeerId, mark);
                byte[] buffer = packet.GetBytes();

                lock (_sendLock) ClientSocket.Send(buffer);
                return true;
            }
            catch (Exception e)
            {
                log.Error(e, "Exception Sending PING..");
            }
            return false;
        }
        /// <summary>
        /// Used in log messages; PeerId prints as empty while it is still unknown.
        /// </summary>
        public override string ToString()
        {
            return "[peer:\"" + PeerId + "\" IP:\"" + IP + "\"]";
        }
    }
}

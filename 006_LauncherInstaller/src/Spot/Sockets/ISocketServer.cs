namespace Spot.Sockets
{
    /// <summary>
    /// Socket interface, server side.
    /// </summary>
    public interface ISocketServer
    {
        /// <summary>
        /// Adds a listener for all events raised by peers.
        /// </summary>
        /// <param name="listener">The listener is an object that will listen for peers events, its identified with the peerId when the peer was added</param>
        void AddListener(ISocketServerListener listener);

        /// <summary>
        /// Temporarily stops sending pings to a peer. Useful when sending actual data to a peer, so it avoids sending pings while sending data
        /// </summary>
        /// <param name="peerId">PeerId to pause</param>
        /// <param name="pause">Pause or unpause the peer</param>
        void PausePinger(string peerId, bool pause);

        /// <summary>
        /// Sends raw data to the specified peer
        /// </summary>
        /// <param name="peerId">PeerId on which to send the data</param>
        /// <param name="cmd">The action we are sending to peer</param>
        /// <param name="data">Additional data sent to the peer</param>
        /// <param name="pause">If true, pings to peer are paused while data is being sent</param>
        bool Send(string peerId, byte cmd, byte[] data, bool pause = false);

        /// <summary>
        /// Sends raw data to the specified peer.
        /// </summary>
        /// <param name="peerId">PeerId on which to send the data</param>
        /// <param name="cmd">LauncherServiceCmd we are sending to peer</param>
        /// <param name="data">Additional data sent to the peer</param>
        /// <param name="pause">If true, pings to peer are paused while data is being sent</param>
        bool Send(string peerId, LauncherServiceCmd cmd, byte[] data, bool pause = false);

        /// <summary>
        /// Creates the connection to a server application
        /// </summary>
        /// <param name="peerId">PeerId to identify this peer</param>
        /// <param name="ip">IP of the peer to connect</param>
        /// <param name="port">Port of the peer to connect</param>
        void ConnectClient(string peerId, string ip, int port);

        /// <summary>
        /// Starts the listener and accepts conections. It will automatically create a peer for each connection
        /// </summary>
        void StartServer();

        /// <summary>
        /// Stops the listener and disconnects all peers
        /// </summary>
        void Stop();
    }
}

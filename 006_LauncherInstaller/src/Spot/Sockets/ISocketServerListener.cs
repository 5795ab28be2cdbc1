namespace Spot.Sockets
{
    /// <summary>
    /// Implemented by consumers of the socket server. SocketStatus fires on both connect and
    /// disconnect, and SocketReceive fires once per received packet.
    /// </summary>
    public interface ISocketServerListener
    {
        /// <summary>
        /// Notifies about the status of the server (ready or not)
        /// </summary>
        void ServerStatus(bool ready);

        /// <summary>
        /// Rises an event when a peer is connected or disconnected
        /// </summary>
        /// <param name="peerId">The id of a peer that is connected,or disconnected</param>
        /// <param name="connected">True if the peer is connected. False if it is disconnected</param>
        void SocketStatus(string peerId, bool connected);

        /// <summary>
        /// Raises an event when data is received from a peer
        /// </summary>
        /// <param name="peerId">The peer ID who sent the packet, with packet info</param>
        void SocketReceive(string peerId, LauncherPacket packet);
    }
}

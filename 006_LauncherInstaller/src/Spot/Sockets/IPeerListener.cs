namespace Spot.Sockets
{
    /// <summary>
    /// Listener interface.
    /// </summary>
    public interface IPeerListener
    {
        /// <summary>
        /// Sends peer status notifications.
        /// </summary>
        /// <param name="peer">Peer instance</param>
        /// <param name="connected">True if peer is connected,false if it is disconnected</param>
        void PeerStatus(PeerThread peer, bool connected);

        /// <summary>
        /// Raises an event when receiving data from a peer
        /// </summary>
        /// <param name="peer">the peer that has sent data</param>
        /// <param name="packet">The received packet</param>
        void PeerReceive(PeerThread peer, LauncherPacket packet);
    }
}

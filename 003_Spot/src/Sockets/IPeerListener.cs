/*
 * Callback contract for peer connection changes and for packets received from a peer.
 */
namespace Spot.Sockets
{
    public interface IPeerListener
    {
        void PeerStatus(PeerThread peer, bool connected);

        void PeerReceive(PeerThread peer, LauncherPacket packet);
    }
}

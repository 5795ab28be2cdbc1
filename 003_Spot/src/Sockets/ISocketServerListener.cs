/*
 * Callback contract for server readiness, per-peer connection state and received packets.
 */
namespace Spot.Sockets
{
    public interface ISocketServerListener
    {
        void ServerStatus(bool ready);

        void SocketStatus(string peerId, bool connected);

        void SocketReceive(string peerId, LauncherPacket packet);
    }
}

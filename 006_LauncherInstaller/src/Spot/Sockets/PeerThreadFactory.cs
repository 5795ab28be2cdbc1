using System;

namespace Spot.Sockets
{
    /// <summary>
    /// A seam for tests. The outbound overload connects inside the constructor, so it can throw a
    /// SocketException.
    /// </summary>
    public class PeerThreadFactory
    {
        /// <summary>
        /// An inbound peer connection
        /// </summary>
        /// <param name="socket"></param>
        /// <returns></returns>
        public PeerThread GetPeerThread(ISpotSocketsLogger logger, ISocket socket, String localPeerId, IPeerListener callback)
        {
            return new PeerThread(logger, socket, localPeerId, callback);
        }

        /// <summary>
        /// An outbound peer connection
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public PeerThread GetPeerThread(ISpotSocketsLogger logger, String localPeerId, string id, string ip, int port, IPeerListener callback)
        {
            return new PeerThread(logger, localPeerId, id, ip, port, callback);
        }
    }
}

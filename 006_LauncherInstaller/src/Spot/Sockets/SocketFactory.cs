/*
 * Builds TCP sockets wrapped in SocketAdapter: a server socket bound to a port on all IPv4
 * interfaces, and a client socket already connected to a parsed address.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Spot.Sockets
{
    /// <summary>
    /// Creates TCP server and client sockets.
    /// </summary> 
    public class SocketFactory
    {
        public ISocket GetServerSocket(int port)
        {
            ISocket socket = new SocketAdapter(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Set before Bind so the option takes effect for that bind.
            socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Any, port));
            return socket;
        }

        public ISocket GetClientSocket(String ipText, int port)
        {
            // IPAddress.Parse throws on text that is not an address, before any socket is created.
            var remoteEP = new IPEndPoint(IPAddress.Parse(ipText), port);
            ISocket socket = new SocketAdapter(remoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(remoteEP);
            }
            catch
            {
                // A failed connect closes the socket before rethrowing, so no unconnected socket
                // is left open.
                socket.Close();
                throw;
            }
            return socket;
        }
    }
}

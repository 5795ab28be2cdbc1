/*
 * Wraps a System.Net.Sockets.Socket behind ISocket so the socket classes can be used with
 * substitutes. Every member forwards to the wrapped socket, except Receive, which loops until the
 * buffer is full.
 */
using System.Net;
using System.Net.Sockets;

namespace Spot.Sockets
{
    /// <summary>
    /// Adapter for System.Net.Sockets.Socket instances that focuses on 
    /// making it testable
    /// </summary>
    public class SocketAdapter : ISocket
    {
        /// <summary>
        /// Either created by the first constructor or an existing socket, such as one returned by
        /// Accept.
        /// </summary>
        Socket _socket = null;

        #region ISocket
        public EndPoint RemoteEndPoint { get { return _socket.RemoteEndPoint; } }

        public EndPoint LocalEndPoint { get { return _socket.LocalEndPoint; } }

        public bool NoDelay { set { _socket.NoDelay = value; } }
        #endregion

        public SocketAdapter(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
        {
            _socket = new Socket(addressFamily, socketType, protocolType);
        }

        public SocketAdapter(Socket socket)
        {
            _socket = socket;
        }

        #region ISocket Members

        /// <summary>
        /// Connects to a remote host.
        /// </summary>
        /// <param name="host">IP address.</param>
        /// <param name="port">Port.</param>
        public void Connect(string host, int port)
        {
            _socket.Connect(host, port);
        }

        public void Close()
        {
            _socket.Close();
        }
      
        /// <summary>
        /// Reads data into the buffer passed until it is full, as it may arrive in several
        /// segments, and returns the number of bytes read. Returns fewer only when the connection
        /// has been closed.
        /// </summary>
        public int Receive(byte[] buffer)
        {
            // Each socket call may return any part of what is left. Example: a 10-byte buffer
            // filled by reads of 4 and then 6 returns 10. If the peer closes after 4, the next
            // call returns 0 and the method returns 4. An empty buffer returns 0 without calling
            // the socket.
            int read = 0;
            int received;
            while (read < buffer.Length && (received = _socket.Receive(buffer, read, buffer.Length - read, SocketFlags.None)) > 0)
            {
                read += received;
            }
            return read;
        }

        public int Send(byte[] buffer)
        {
            return _socket.Send(buffer);
        }

        public void Connect(IPEndPoint remoteEndpoint)
        {
            _socket.Connect(remoteEndpoint);
        }

        public void Bind(IPEndPoint endpointToBind)
        {
            _socket.Bind(endpointToBind);
        }

        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool optionValue)
        {
            _socket.SetSocketOption(optionLevel, optionName, optionValue);
        }

        public void Shutdown(SocketShutdown how)
        {
            _socket.Shutdown(how);
        }

        public void Listen(int backlog)
        {
            _socket.Listen(backlog);
        }

        /// <summary>
        /// Blocks until a client connects, then wraps the accepted socket in a new adapter.
        /// </summary>
        public SocketAdapter Accept()
        {
            return new SocketAdapter(_socket.Accept());
        }
        #endregion
    }
}

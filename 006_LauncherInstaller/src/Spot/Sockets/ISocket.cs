using System.Net;
using System.Net.Sockets;

namespace Spot.Sockets
{
    /// <summary>
    /// Socket ablstraction interface.
    /// </summary>
    public interface ISocket 
    {
        /// <summary>
        /// Gets the remote end point.
        /// </summary>
        EndPoint RemoteEndPoint { get; }

        /// <summary>
        /// Gets the local end point.
        /// </summary>
        EndPoint LocalEndPoint { get; }

        /// <summary>
        /// Gets or sets a value that indicates whether the stream Socket is using the Nagle algorithm.
        /// </summary>
        bool NoDelay { set; }

        /// <summary>
        /// Connects to specified endpoint 
        /// </summary>
        /// <param name="remoteEndpoint">the remote endpoint</param>
        void Connect(IPEndPoint remoteEndpoint);

        /// <summary>
        /// Close the connection
        /// </summary>
        void Close();

        /// <summary>
        /// Receives data.
        /// </summary>
        /// <param name="buffer">the input buffer</param>
        /// <returns>the number of bytes received</returns>
        int Receive(byte[] buffer);

        /// <summary>
        /// Sends data
        /// </summary>
        /// <param name="buffer">the output buffer</param>
        /// <returns>number of bytes sent</returns>
        int Send(byte[] buffer);

        /// <summary>
        /// Bind an endpoint
        /// </summary>
        /// <param name="endpointToBind">the endpoint to bind</param>
        void Bind(IPEndPoint endpointToBind);

        /// <summary>
        /// Set socket options
        /// </summary>
        /// <param name="optionLevel">Socket option level</param>
        /// <param name="optionName">Socket option name</param>
        /// <param name="optionValue">Option value</param>
        void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool optionValue);

        /// <summary>
        /// Shuts down the socket
        /// </summary>
        /// <param name="how">Socket shutdown option</param>
        void Shutdown(SocketShutdown how);

        /// <summary>
        /// Starts listeing asynchronously
        /// </summary>
        /// <param name="backlog">the max number of the connections</param>
        void Listen(int backlog);

        /// <summary>
        /// Accepts an incoming connection request and then constracts and Socket for handling it.
        /// </summary>
        /// <returns>the created socket</returns>
        SocketAdapter Accept();
    }
}

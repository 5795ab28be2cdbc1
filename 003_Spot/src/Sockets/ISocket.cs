/*
 * Socket abstraction covering both client use (Connect, Send, Receive) and server use (Bind,
 * Listen, Accept). Accept returns the concrete SocketAdapter rather than ISocket. NoDelay can only
 * be set, not read.
 */
using System.Net;
using System.Net.Sockets;

namespace Spot.Sockets
{
    public interface ISocket
    {
        EndPoint RemoteEndPoint { get; }

        EndPoint LocalEndPoint { get; }

        bool NoDelay { set; }

        void Connect(IPEndPoint remoteEndpoint);
        
        void Close();
        
        int Receive(byte[] buffer);
        int Send(byte[] buffer);
        void Bind(IPEndPoint endpointToBind);
        
        void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool optionValue);
        
        void Shutdown(SocketShutdown how);
        
        void Listen(int backlog);
        SocketAdapter Accept();
    }
}

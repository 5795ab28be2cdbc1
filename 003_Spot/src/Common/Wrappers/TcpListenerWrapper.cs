/*
 * Wraps a TcpListener so callers depend on ITcpListenerWrapper and can substitute the listener.
 */
using System.Net.Sockets;
using System.Net;

namespace Spot.Common.Wrappers
{
    public class TcpListenerWrapper : ITcpListenerWrapper
    {
        private readonly TcpListener _tcpListener;

        public TcpListenerWrapper(TcpListener tcpListener)
        {
            _tcpListener = tcpListener;
        }

        public void Start()
        {
            _tcpListener.Start();
        }

        public void Stop()
        {
            _tcpListener.Stop();
        }

        public int GetPort()
        {
            // LocalEndpoint is cast to IPEndPoint to read the port. If the listener was created
            // with port 0, this returns the port the system assigned once Start has run.
            return ((IPEndPoint)_tcpListener.LocalEndpoint).Port;
        }
    }
}

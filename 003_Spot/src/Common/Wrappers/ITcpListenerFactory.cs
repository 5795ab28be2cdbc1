/*
 * Factory that creates a TCP listener wrapper bound to a given local address and port.
 */
using System.Net;

namespace Spot.Common.Wrappers
{
    public interface ITcpListenerFactory
    {
        ITcpListenerWrapper CreateListener(IPAddress localaddr, int port);
    }
}

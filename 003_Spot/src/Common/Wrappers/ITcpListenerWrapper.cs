/*
 * TCP listener abstraction that starts, stops and reports its bound port.
 */
namespace Spot.Common.Wrappers
{
    public interface ITcpListenerWrapper
    {
        void Start();
        void Stop();
        int GetPort();
    }
}

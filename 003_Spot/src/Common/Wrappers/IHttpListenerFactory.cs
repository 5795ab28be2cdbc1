/*
 * Factory that creates a new HTTP listener wrapper for each call.
 */
namespace Spot.Common.Wrappers
{
    public interface IHttpListenerFactory
    {
        IHttpListenerWrapper Create();
    }
}

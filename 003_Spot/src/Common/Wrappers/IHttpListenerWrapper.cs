/*
 * HTTP listener abstraction. Callers register URI prefixes and start the listener, then await a
 * request's query-string parameters.
 */
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace Spot.Common.Wrappers
{
    public interface IHttpListenerWrapper
    {
        void AddUri(string uriPrefix);
        void Close();
        void Start();
        void Stop();

        Task<NameValueCollection> GetQueryStringFromContextAsync();
    }
}

/*
 * HTTP client abstraction for GET and arbitrary requests with optional header lists and string
 * content. The GetAsync overloads differ only by an explicit timeoutMs. HttpCompletionOption
 * controls whether a call completes after the headers or after the full body.
 * DeserializeJsonStreamCallAsync sends a request and returns the body as a typed object.
 * ProcessResponse<T> performs that conversion on a response already received.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Spot.Common.Wrappers
{
    public interface IHttpClient
    {
        Task<HttpResponseMessage> GetAsync(string url, HttpCompletionOption completionOption, IList<KeyValuePair<string, string>> headers = null);

        Task<HttpResponseMessage> GetAsync(string url, HttpCompletionOption completionOption, int timeoutMs, IList<KeyValuePair<string, string>> headers = null);

        Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, IList<KeyValuePair<string, string>> headers = null, StringContent content = null);

        Task<HttpResponseMessage> SendAsync(HttpRequestMessage requestMessage);

        Task<T> DeserializeJsonStreamCallAsync<T>(HttpMethod method, string url, IList<KeyValuePair<string, string>> headers = null,
                                            StringContent content = null);

        Task<T> ProcessResponse<T>(HttpResponseMessage response);
    }
}

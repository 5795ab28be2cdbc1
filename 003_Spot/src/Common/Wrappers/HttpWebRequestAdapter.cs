/*
 * Exposes an HttpWebRequest's header properties and its send and receive calls through
 * IHttpWebRequest. Set the properties before writing the body or asking for the response, because
 * HttpWebRequest rejects changes once the request has started.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Spot.Common.Wrappers
{
    /// <summary>
    /// Passes every member on to the wrapped HttpWebRequest.
    /// </summary>
    public class HttpWebRequestAdapter : IHttpWebRequest
    {
        private readonly HttpWebRequest _request;

        public HttpWebRequestAdapter(HttpWebRequest request)
        {
            _request = request;
        }

        public string Method { get => _request.Method; set => _request.Method = value; }
        public bool AllowAutoRedirect { get => _request.AllowAutoRedirect; set => _request.AllowAutoRedirect = value; }
        public string ContentType { get => _request.ContentType; set => _request.ContentType = value; }
        public long ContentLength { get => _request.ContentLength; set => _request.ContentLength = value; }
        public string Accept { get => _request.Accept; set => _request.Accept = value; }
        public int Timeout { get => _request.Timeout; set => _request.Timeout = value; }

        public WebResponse GetResponse()
        {
            return _request.GetResponse();
        }

        /// <summary>
        /// Disposing the stream ends the body, so the response is requested only afterwards; with
        /// ContentLength set, count must match it.
        /// </summary>
        public async Task WriteRequestStreamAsync(byte[] buffer, int offset, int count)
        {
            using (Stream stream = await _request.GetRequestStreamAsync())
            {
                await stream.WriteAsync(buffer, offset, count);
            }
        }

        public async Task<StreamReader> GetResponseStreamAsync()
        {
            // The response object is not kept; disposing the returned reader closes its stream.
            WebResponse response = await _request.GetResponseAsync();
            return new StreamReader(response.GetResponseStream());
        }
    }
}

/*
 * Creates request adapters only for URLs whose WebRequest is an HttpWebRequest.
 */
using System;
using System.Net;

namespace Spot.Common.Wrappers
{
    public class WebRequestFactory : IWebRequestFactory
    {
        public IHttpWebRequest GetHttpWebRequest(string url)
        {
            // WebRequest.Create picks the request type from the scheme. A file or ftp URL yields
            // another type, so the as-cast gives null and the method throws ArgumentException.
            var httpWebRequest = WebRequest.Create(url) as HttpWebRequest;

            if (httpWebRequest == null)
            {
                throw new ArgumentException("The provided URL must use the HTTP or HTTPS scheme.", nameof(url));
            }

            return new HttpWebRequestAdapter(httpWebRequest);
        }
    }
}

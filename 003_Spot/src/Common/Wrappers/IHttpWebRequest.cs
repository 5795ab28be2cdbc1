/*
 * Settable subset of an HTTP web request. The body is written through WriteRequestStreamAsync, and
 * the response is read either through GetResponse or as text through a StreamReader.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Spot.Common.Wrappers
{
    public interface IHttpWebRequest
    {
        string Method { get; set; }
        bool AllowAutoRedirect { get; set; }
        string ContentType { get; set; }
        long ContentLength { get; set; }
        string Accept { get; set; }
        int Timeout { get; set; }

        WebResponse GetResponse();
        Task WriteRequestStreamAsync(byte[] buffer, int offset, int count);
        Task<StreamReader> GetResponseStreamAsync();
    }
}

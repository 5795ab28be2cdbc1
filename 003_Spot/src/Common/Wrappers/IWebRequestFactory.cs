namespace Spot.Common.Wrappers
{
    /// <summary>
    /// Throws ArgumentException for URLs that are not HTTP or HTTPS.
    /// </summary>
    public interface IWebRequestFactory
    {
        IHttpWebRequest GetHttpWebRequest(string url);
    }
}

// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
namespace Microsoft.Graph
{
    /// <summary>Holds a request URL and the client; each navigation appends one URL segment.</summary>
    public class BaseRequestBuilder : IBaseRequestBuilder
    {
        public BaseRequestBuilder(string requestUrl, IBaseClient client)
        {
            Client = client;
            RequestUrl = requestUrl;
        }

        public IBaseClient Client { get; private set; }

        public string RequestUrl { get; internal set; }

        /// <summary>
        /// Returns <c>RequestUrl/urlSegment</c>; an empty segment returns the request URL unchanged.
        /// </summary>
        public string AppendSegmentToRequestUrl(string urlSegment)
        {
            if (string.IsNullOrEmpty(urlSegment))
            {
                return RequestUrl;
            }

            return string.Concat(RequestUrl, "/", urlSegment);
        }
    }
}

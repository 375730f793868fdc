// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net.Http;

namespace Microsoft.Graph
{
    /// <summary>A request against one Graph URL: method, headers, query options and content type.</summary>
    public interface IBaseRequest
    {
        string ContentType { get; set; }

        IList<HeaderOption> Headers { get; }

        IBaseClient Client { get; }

        HttpMethods Method { get; set; }

        string RequestUrl { get; }

        IList<QueryOption> QueryOptions { get; }

        /// <summary>Builds the HTTP request (URL with query string, headers) without sending it.</summary>
        HttpRequestMessage GetHttpRequestMessage();
    }
}

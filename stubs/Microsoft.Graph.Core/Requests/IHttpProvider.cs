// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net.Http;

namespace Microsoft.Graph
{
    /// <summary>Sends the HTTP messages that requests build, and holds the serializer for their bodies.</summary>
    public interface IHttpProvider : IDisposable
    {
        ISerializer Serializer { get; }

        TimeSpan OverallTimeout { get; set; }

        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);

        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken);
    }
}

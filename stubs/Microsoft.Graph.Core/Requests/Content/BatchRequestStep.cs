// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net.Http;

namespace Microsoft.Graph
{
    /// <summary>One request of a <c>\$batch</c>: its id, the HTTP request and the ids it depends on.</summary>
    public class BatchRequestStep
    {
        public BatchRequestStep(string requestId, HttpRequestMessage httpRequestMessage, List<string> dependsOn = null)
        {
            if (string.IsNullOrEmpty(requestId))
            {
                throw new ArgumentException("A batch request step needs an id.", nameof(requestId));
            }

            RequestId = requestId;
            Request = httpRequestMessage ?? throw new ArgumentNullException(nameof(httpRequestMessage));
            DependsOn = dependsOn;
        }

        public string RequestId { get; private set; }

        public HttpRequestMessage Request { get; private set; }

        public List<string> DependsOn { get; set; }
    }
}

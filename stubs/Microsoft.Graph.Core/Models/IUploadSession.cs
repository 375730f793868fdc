// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
    /// <summary>An upload session: where to PUT slices, which byte ranges the service still expects, and until when.</summary>
    public interface IUploadSession
    {
        DateTimeOffset? ExpirationDateTime { get; set; }

        IEnumerable<string> NextExpectedRanges { get; set; }

        string UploadUrl { get; set; }
    }

    /// <summary>The session state returned by the service after each accepted slice.</summary>
    internal sealed class UploadSessionState : IUploadSession
    {
        [JsonPropertyName("expirationDateTime")]
        public DateTimeOffset? ExpirationDateTime { get; set; }

        [JsonPropertyName("nextExpectedRanges")]
        public IEnumerable<string> NextExpectedRanges { get; set; }

        [JsonPropertyName("uploadUrl")]
        public string UploadUrl { get; set; }
    }
}

// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
    /// <summary>Body of a <c>\$ref</c> request: <c>{"@odata.id": "..."}</c>.</summary>
    public class ReferenceRequestBody
    {
        [JsonPropertyName("@odata.id")]
        public string ODataId { get; set; }
    }
}

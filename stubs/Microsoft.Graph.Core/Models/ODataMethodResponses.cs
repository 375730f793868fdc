// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
    /// <summary>Response of an OData method returning a boolean: <c>{"value": true}</c>.</summary>
    public class ODataMethodBooleanResponse
    {
        [JsonPropertyName("value")]
        public bool? Value { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    /// <summary>Response of an OData method returning an integer: <c>{"value": 42}</c>.</summary>
    public class ODataMethodIntResponse
    {
        [JsonPropertyName("value")]
        public int? Value { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    /// <summary>Response of an OData method returning a string: <c>{"value": "..."}</c>.</summary>
    public class ODataMethodStringResponse
    {
        [JsonPropertyName("value")]
        public string Value { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
    }
}

// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Text;
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
    /// <summary>The <c>error</c> object of a Graph error response.</summary>
    public class Error
    {
        [JsonPropertyName("code")]
        public string Code { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("innerError")]
        public Error InnerError { get; set; }

        /// <summary>The <c>client-request-id</c> of the request that failed (the response's header).</summary>
        [JsonIgnore]
        public string ClientRequestId { get; set; }

        /// <summary>Other members, e.g. <c>request-id</c> and <c>date</c> of an inner error.</summary>
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }

        public override string ToString()
        {
            var builder = new StringBuilder();
            if (!string.IsNullOrEmpty(Code))
            {
                builder.Append("Code: ").Append(Code).AppendLine();
            }

            if (!string.IsNullOrEmpty(Message))
            {
                builder.Append("Message: ").Append(Message).AppendLine();
            }

            if (InnerError != null)
            {
                builder.AppendLine("Inner error:");
                builder.Append('\t').Append(InnerError.ToString().Replace(Environment.NewLine, Environment.NewLine + "\t").TrimEnd('\t'));
            }

            if (AdditionalData != null)
            {
                foreach (var item in AdditionalData)
                {
                    builder.Append(item.Key).Append(": ").Append(item.Value).AppendLine();
                }
            }

            return builder.ToString();
        }
    }

    /// <summary>The whole error response body: <c>{"error": {...}}</c>.</summary>
    internal class ErrorResponse
    {
        [JsonPropertyName("error")]
        public Error Error { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
    }
}

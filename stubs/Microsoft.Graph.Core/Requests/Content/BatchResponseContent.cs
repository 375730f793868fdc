// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Microsoft.Graph
{
    /// <summary>
    /// The response of a <c>\$batch</c> POST, split into one <see cref="HttpResponseMessage"/> per
    /// request id (status, headers and body of each step).
    /// </summary>
    public class BatchResponseContent
    {
        private readonly HttpResponseMessage batchResponseMessage;
        private JsonDocument document;

        public BatchResponseContent(HttpResponseMessage httpResponseMessage, IResponseHandler responseHandler = null)
        {
            batchResponseMessage = httpResponseMessage ?? throw new ArgumentNullException(nameof(httpResponseMessage));
            ResponseHandler = responseHandler ?? new ResponseHandler(new Serializer());
        }

        /// <summary>Deserializes the body of one step's response.</summary>
        public IResponseHandler ResponseHandler { get; }

        public async Task<Dictionary<string, HttpResponseMessage>> GetResponsesAsync()
        {
            var responses = new Dictionary<string, HttpResponseMessage>();
            var root = await GetDocumentAsync().ConfigureAwait(false);
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("responses", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                {
                    if (item.TryGetProperty("id", out var id))
                    {
                        responses[id.ToString()] = CreateResponseMessage(item);
                    }
                }
            }

            return responses;
        }

        public async Task<HttpResponseMessage> GetResponseByIdAsync(string requestId)
        {
            var root = await GetDocumentAsync().ConfigureAwait(false);
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("responses", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                {
                    if (item.TryGetProperty("id", out var id) && id.ToString() == requestId)
                    {
                        return CreateResponseMessage(item);
                    }
                }
            }

            return null;
        }

        private async Task<JsonElement> GetDocumentAsync()
        {
            if (document == null)
            {
                var body = batchResponseMessage.Content == null
                    ? string.Empty
                    : await batchResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
                document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            }

            return document.RootElement;
        }

        private static HttpResponseMessage CreateResponseMessage(JsonElement item)
        {
            var status = item.TryGetProperty("status", out var statusElement) && statusElement.TryGetInt32(out var code) ? code : 0;
            var response = new HttpResponseMessage((HttpStatusCode)status);

            var headers = new List<KeyValuePair<string, string>>();
            if (item.TryGetProperty("headers", out var headerElement) && headerElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var header in headerElement.EnumerateObject())
                {
                    headers.Add(new KeyValuePair<string, string>(header.Name, header.Value.ValueKind == JsonValueKind.String ? header.Value.GetString() : header.Value.GetRawText()));
                }
            }

            var contentType = headers.FirstOrDefault(h => string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)).Value;
            if (item.TryGetProperty("body", out var body) && body.ValueKind != JsonValueKind.Null && body.ValueKind != JsonValueKind.Undefined)
            {
                if (body.ValueKind == JsonValueKind.String)
                {
                    var text = body.GetString();
                    var isText = contentType == null || contentType.Contains("json", StringComparison.OrdinalIgnoreCase) || contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase);
                    response.Content = isText ? new StringContent(text, Encoding.UTF8) : CreateBinaryContent(text);
                }
                else
                {
                    response.Content = new StringContent(body.GetRawText(), Encoding.UTF8, CoreConstants.MimeTypeNames.Application.Json);
                }
            }

            foreach (var header in headers)
            {
                if (HttpHeaderNames.IsContentHeader(header.Key))
                {
                    if (response.Content != null)
                    {
                        response.Content.Headers.Remove(header.Key);
                        response.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                else
                {
                    response.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            return response;
        }

        private static HttpContent CreateBinaryContent(string base64)
        {
            try
            {
                return new ByteArrayContent(Convert.FromBase64String(base64));
            }
            catch (FormatException)
            {
                return new StringContent(base64, Encoding.UTF8);
            }
        }
    }
}

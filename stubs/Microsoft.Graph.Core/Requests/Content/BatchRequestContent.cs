// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Microsoft.Graph
{
    /// <summary>
    /// The JSON body of a <c>\$batch</c> POST: <c>{"requests":[{"id","method","url","headers","body","dependsOn"}]}</c>,
    /// with each URL made relative to the service version (<c>/users/x</c>). At most 20 steps.
    /// </summary>
    public class BatchRequestContent : HttpContent
    {
        private readonly Dictionary<string, BatchRequestStep> steps = new Dictionary<string, BatchRequestStep>();

        public BatchRequestContent(params BatchRequestStep[] batchRequestSteps)
        {
            if (batchRequestSteps == null)
            {
                throw new ArgumentNullException(nameof(batchRequestSteps));
            }

            if (batchRequestSteps.Length > CoreConstants.BatchRequest.MaxNumberOfRequests)
            {
                throw new ServiceException(new Error
                {
                    Code = ErrorCodes.MaximumValueExceeded,
                    Message = $"Number of batch request steps cannot exceed {CoreConstants.BatchRequest.MaxNumberOfRequests}.",
                });
            }

            Headers.ContentType = new MediaTypeHeaderValue(CoreConstants.MimeTypeNames.Application.Json);
            // Unlike Microsoft.Graph.Core, which checks each step's dependsOn ids against the
            // steps already added and throws a ClientException for an unknown one, this stub
            // accepts any dependsOn ids. It also throws an ArgumentException for a repeated id,
            // where the library ignores the false result of AddBatchRequestStep and drops the
            // step.
            foreach (var step in batchRequestSteps)
            {
                if (!AddBatchRequestStep(step))
                {
                    throw new ArgumentException($"Duplicate batch request step id '{step?.RequestId}'.", nameof(batchRequestSteps));
                }
            }
        }

        public IReadOnlyDictionary<string, BatchRequestStep> BatchRequestSteps => steps;

        /// <summary>Adds a step; false when its id is already used or the batch is full.</summary>
        public bool AddBatchRequestStep(BatchRequestStep batchRequestStep)
        {
            if (batchRequestStep == null)
            {
                throw new ArgumentNullException(nameof(batchRequestStep));
            }

            if (steps.ContainsKey(batchRequestStep.RequestId) || steps.Count >= CoreConstants.BatchRequest.MaxNumberOfRequests)
            {
                return false;
            }

            steps.Add(batchRequestStep.RequestId, batchRequestStep);
            return true;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            await using var writer = new Utf8JsonWriter(stream);
            writer.WriteStartObject();
            writer.WritePropertyName("requests");
            writer.WriteStartArray();
            foreach (var step in steps.Values)
            {
                await WriteStepAsync(writer, step).ConfigureAwait(false);
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
            await writer.FlushAsync().ConfigureAwait(false);
        }

        protected override bool TryComputeLength(out long length)
        {
            length = -1;
            return false;
        }

        private static async Task WriteStepAsync(Utf8JsonWriter writer, BatchRequestStep step)
        {
            var request = step.Request;
            writer.WriteStartObject();
            writer.WriteString("id", step.RequestId);
            writer.WriteString("url", GetRelativeUrl(request.RequestUri));
            writer.WriteString("method", request.Method.Method);

            var headers = request.Headers
                .Where(h => !string.Equals(h.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                .Select(h => new KeyValuePair<string, string>(h.Key, string.Join(", ", h.Value)))
                .ToList();
            if (request.Content != null)
            {
                headers.AddRange(request.Content.Headers.Select(h => new KeyValuePair<string, string>(h.Key, string.Join(", ", h.Value))));
            }

            if (headers.Count > 0)
            {
                writer.WriteStartObject("headers");
                foreach (var header in headers)
                {
                    writer.WriteString(header.Key, header.Value);
                }

                writer.WriteEndObject();
            }

            if (request.Content != null)
            {
                writer.WritePropertyName("body");
                var mediaType = request.Content.Headers.ContentType?.MediaType;
                if (mediaType != null && mediaType.Contains("json", StringComparison.OrdinalIgnoreCase))
                {
                    var json = await request.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using var document = JsonDocument.Parse(json);
                    document.RootElement.WriteTo(writer);
                }
                else if (mediaType != null && mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
                {
                    writer.WriteStringValue(await request.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
                else
                {
                    writer.WriteBase64StringValue(await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                }
            }

            if (step.DependsOn != null && step.DependsOn.Count > 0)
            {
                writer.WriteStartArray("dependsOn");
                foreach (var id in step.DependsOn)
                {
                    writer.WriteStringValue(id);
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        /// <summary><c>https://graph.microsoft.com/v1.0/users/x?$select=id</c> → <c>/users/x?$select=id</c>.</summary>
        internal static string GetRelativeUrl(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentException("A batch request step needs a request URL.");
            }

            if (!uri.IsAbsoluteUri)
            {
                var relative = uri.OriginalString;
                return relative.StartsWith("/", StringComparison.Ordinal) ? relative : "/" + relative;
            }

            var path = uri.AbsolutePath;
            var secondSlash = path.IndexOf('/', 1);
            var withoutVersion = secondSlash > 0 ? path.Substring(secondSlash) : "/";
            return withoutVersion + uri.Query;
        }
    }
}

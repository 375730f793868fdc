// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Microsoft.Graph
{
    /// <summary>Asks for gzip responses and decompresses them.</summary>
    public class CompressionHandler : DelegatingHandler
    {
        private const string GZip = "gzip";

        public CompressionHandler()
        {
        }

        public CompressionHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!request.Headers.AcceptEncoding.Any(e => string.Equals(e.Value, GZip, StringComparison.OrdinalIgnoreCase)))
            {
                request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue(GZip));
            }

            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.Content != null &&
                response.Content.Headers.ContentEncoding.Any(e => string.Equals(e, GZip, StringComparison.OrdinalIgnoreCase)))
            {
                var compressed = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                var decompressed = new StreamContent(new GZipStream(compressed, CompressionMode.Decompress));
                foreach (var header in response.Content.Headers)
                {
                    if (!string.Equals(header.Key, "Content-Encoding", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        decompressed.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                response.Content = decompressed;
            }

            return response;
        }
    }
}

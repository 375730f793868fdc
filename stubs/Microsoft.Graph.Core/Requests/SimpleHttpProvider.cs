// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net.Http;

namespace Microsoft.Graph
{
    /// <summary>
    /// Sends through a caller's HttpClient as it is: no extra handlers, and responses (including
    /// error statuses) are returned unchanged; <see cref="BaseRequest"/> turns errors into exceptions.
    /// </summary>
    public class SimpleHttpProvider : IHttpProvider
    {
        private readonly HttpClient httpClient;

        public SimpleHttpProvider(HttpClient httpClient, ISerializer serializer = null)
        {
            this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            Serializer = serializer ?? new Serializer();
        }

        public ISerializer Serializer { get; private set; }

        /// <summary>The HttpClient's Timeout (it can only change before the client's first request).</summary>
        public TimeSpan OverallTimeout
        {
            get => httpClient.Timeout;
            set => httpClient.Timeout = value;
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            return SendAsync(request, HttpCompletionOption.ResponseContentRead, CancellationToken.None);
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            return httpClient.SendAsync(request, completionOption, cancellationToken);
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }
    }
}

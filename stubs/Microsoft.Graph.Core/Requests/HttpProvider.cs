// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net.Http;

namespace Microsoft.Graph
{
    /// <summary>
    /// The default provider: an HttpClient over the default handler pipeline (authentication with the
    /// requesting client's provider, compression, retry, redirect). Error statuses become
    /// <see cref="ServiceException"/>; a time-out becomes a ServiceException with code "timeout".
    /// </summary>
    public class HttpProvider : IHttpProvider
    {
        private readonly HttpClient httpClient;

        public HttpProvider(ISerializer serializer = null)
        {
            Serializer = serializer ?? new Serializer();
            var pipeline = GraphClientFactory.CreatePipeline(
                GraphClientFactory.CreateDefaultHandlers(null),
                GraphClientFactory.GetNativePlatformHttpHandler());
            httpClient = new HttpClient(pipeline, disposeHandler: true) { Timeout = TimeSpan.FromSeconds(100) };
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation(GraphClientFactory.SdkVersionHeaderName, GraphClientFactory.SdkVersionHeaderValue);
        }

        public ISerializer Serializer { get; private set; }

        public TimeSpan OverallTimeout
        {
            get => httpClient.Timeout;
            // If the client has already sent a request, HttpClient's InvalidOperationException
            // passes straight through here. The library's HttpProvider wraps it in a
            // ServiceException instead.
            set => httpClient.Timeout = value;
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            return SendAsync(request, HttpCompletionOption.ResponseContentRead, CancellationToken.None);
        }

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            HttpResponseMessage response;
            try
            {
                response = await httpClient.SendAsync(request, completionOption, cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                throw new ServiceException(new Error { Code = ErrorCodes.Timeout, Message = "The request timed out." }, exception);
            }
            catch (HttpRequestException exception)
            {
                throw new ServiceException(new Error { Code = ErrorCodes.GeneralException, Message = "An error occurred sending the request." }, exception);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw await ServiceException.FromResponseAsync(response).ConfigureAwait(false);
            }

            return response;
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }
    }
}

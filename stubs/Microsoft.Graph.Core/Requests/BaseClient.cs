// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net.Http;

namespace Microsoft.Graph
{
    /// <summary>
    /// Base of GraphServiceClient: holds the service root URL, the authentication provider and the
    /// HTTP provider that every request built from this client sends through.
    /// </summary>
    public class BaseClient : IBaseClient
    {
        internal const string DefaultBaseUrl = "https://graph.microsoft.com/v1.0";

        private string baseUrl;

        /// <summary>
        /// Uses <paramref name="httpProvider"/>, or a new <see cref="HttpProvider"/> whose pipeline asks
        /// <paramref name="authenticationProvider"/> to authenticate each request.
        /// </summary>
        public BaseClient(string baseUrl, IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider = null)
        {
            BaseUrl = string.IsNullOrEmpty(baseUrl) ? DefaultBaseUrl : baseUrl;
            AuthenticationProvider = authenticationProvider;
            HttpProvider = httpProvider ?? new HttpProvider(new Serializer());
        }

        /// <summary>
        /// Sends every request through <paramref name="httpClient"/> as it is; authentication, retries
        /// and so on are whatever that client's handler pipeline does.
        /// </summary>
        public BaseClient(string baseUrl, HttpClient httpClient)
        {
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }

            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = httpClient.BaseAddress?.ToString() ?? DefaultBaseUrl;
            }

            BaseUrl = baseUrl;
            HttpProvider = new SimpleHttpProvider(httpClient, new Serializer());
        }

        public IAuthenticationProvider AuthenticationProvider { get; set; }

        public string BaseUrl
        {
            get => baseUrl;
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ServiceException(new Error
                    {
                        Code = ErrorCodes.InvalidRequest,
                        Message = "Base URL cannot be null or empty.",
                    });
                }

                baseUrl = value.TrimEnd('/');
            }
        }

        public IHttpProvider HttpProvider { get; private set; }

        /// <summary>Builds the request for the service's <c>$batch</c> endpoint.</summary>
        public IBatchRequestBuilder Batch => new BatchRequestBuilder(BaseUrl + "/$batch", this);
    }
}

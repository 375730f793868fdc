// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Microsoft.Graph
{
    /// <summary>
    /// A request against one URL: builds the HTTP message (URL, query options, headers, body),
    /// sends it through the client's <see cref="IHttpProvider"/>, turns error responses into
    /// <see cref="ServiceException"/> and deserializes successful bodies.
    /// </summary>
    public class BaseRequest : IBaseRequest
    {
        public BaseRequest(string requestUrl, IBaseClient client, IEnumerable<Option> options = null)
        {
            Method = HttpMethods.GET;
            Client = client;
            Headers = new List<HeaderOption>();
            QueryOptions = new List<QueryOption>();
            MiddlewareOptions = new Dictionary<string, object>();
            RequestUrl = InitializeUrl(requestUrl);

            if (options != null)
            {
                foreach (var option in options)
                {
                    if (option is HeaderOption headerOption)
                    {
                        Headers.Add(headerOption);
                    }
                    else if (option is QueryOption queryOption)
                    {
                        QueryOptions.Add(queryOption);
                    }
                }
            }
        }

        public string ContentType { get; set; }

        public IList<HeaderOption> Headers { get; private set; }

        public IBaseClient Client { get; private set; }

        public HttpMethods Method { get; set; }

        /// <summary>The URL without its query string; query parameters live in <see cref="QueryOptions"/>.</summary>
        public string RequestUrl { get; internal set; }

        public IList<QueryOption> QueryOptions { get; protected set; }

        /// <summary>Per-request settings for the handler pipeline (for example retry limits), keyed by type name.</summary>
        internal IDictionary<string, object> MiddlewareOptions { get; private set; }

        /// <summary>Appends a segment to this request's URL (used by generated requests such as upserts by id).</summary>
        protected void AppendSegmentToRequestUrl(string urlSegment)
        {
            if (!string.IsNullOrEmpty(urlSegment))
            {
                RequestUrl = string.Concat(RequestUrl, "/", urlSegment);
            }
        }

        public HttpRequestMessage GetHttpRequestMessage()
        {
            return GetHttpRequestMessage(CancellationToken.None);
        }

        internal HttpRequestMessage GetHttpRequestMessage(CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(new HttpMethod(Method.ToString()), RequestUrl + BuildQueryString());

            foreach (var header in Headers)
            {
                if (!HttpHeaderNames.IsContentHeader(header.Name))
                {
                    request.Headers.TryAddWithoutValidation(header.Name, header.Value);
                }
            }

            if (!request.Headers.Contains(CoreConstants.Headers.ClientRequestId))
            {
                request.Headers.TryAddWithoutValidation(CoreConstants.Headers.ClientRequestId, Guid.NewGuid().ToString());
            }

            var context = new GraphRequestContext
            {
                Client = Client,
                CancellationToken = cancellationToken,
                MiddlewareOptions = new Dictionary<string, object>(MiddlewareOptions),
            };
            request.SetRequestContext(context);
            return request;
        }

        /// <summary>
        /// Sends the request with an optional body and returns the successful response; any status
        /// outside 2xx throws a <see cref="ServiceException"/>. A body may be an <see cref="HttpContent"/>
        /// or <see cref="Stream"/> (sent as is), a string (sent as is, JSON unless <see cref="ContentType"/>
        /// says otherwise) or any object (serialized with the client's serializer).
        /// </summary>
        public async Task<HttpResponseMessage> SendRequestAsync(
            object serializableObject,
            CancellationToken cancellationToken,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            if (string.IsNullOrEmpty(RequestUrl))
            {
                throw new ServiceException(new Error
                {
                    Code = ErrorCodes.InvalidRequest,
                    Message = "Request URL is required to send a request.",
                });
            }

            if (Client?.HttpProvider == null)
            {
                throw new ServiceException(new Error
                {
                    Code = ErrorCodes.InvalidRequest,
                    Message = "Client and its HttpProvider are required to send a request.",
                });
            }

            var request = GetHttpRequestMessage(cancellationToken);
            if (serializableObject != null)
            {
                request.Content = CreateContent(serializableObject);
            }

            ApplyContentHeaders(request);

            var response = await Client.HttpProvider.SendAsync(request, completionOption, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw await ServiceException.FromResponseAsync(response).ConfigureAwait(false);
            }

            return response;
        }

        public async Task SendAsync(
            object serializableObject,
            CancellationToken cancellationToken,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            using (await SendRequestAsync(serializableObject, cancellationToken, completionOption).ConfigureAwait(false))
            {
            }
        }

        public async Task<T> SendAsync<T>(
            object serializableObject,
            CancellationToken cancellationToken,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            using var response = await SendRequestAsync(serializableObject, cancellationToken, completionOption).ConfigureAwait(false);
            return await ReadResponseAsync<T>(response, Client.HttpProvider.Serializer).ConfigureAwait(false);
        }

        public async Task<T> SendMultiPartAsync<T>(
            MultipartContent multipartContent,
            CancellationToken cancellationToken,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            using var response = await SendRequestAsync(multipartContent, cancellationToken, completionOption).ConfigureAwait(false);
            return await ReadResponseAsync<T>(response, Client.HttpProvider.Serializer).ConfigureAwait(false);
        }

        /// <summary>Sends the request and returns the response body as a stream (for <c>\$value</c> content).</summary>
        public async Task<Stream> SendStreamRequestAsync(
            object serializableObject,
            CancellationToken cancellationToken,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            var response = await SendRequestAsync(serializableObject, cancellationToken, completionOption).ConfigureAwait(false);
            if (response.Content == null)
            {
                response.Dispose();
                return null;
            }

            return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<GraphResponse> SendAsyncWithGraphResponse(
            object serializableObject,
            CancellationToken cancellationToken,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            var response = await SendRequestAsync(serializableObject, cancellationToken, completionOption).ConfigureAwait(false);
            return new GraphResponse(this, response);
        }

        public async Task<GraphResponse<T>> SendAsyncWithGraphResponse<T>(
            object serializableObject,
            CancellationToken cancellationToken,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            var response = await SendRequestAsync(serializableObject, cancellationToken, completionOption).ConfigureAwait(false);
            return new GraphResponse<T>(this, response);
        }

        internal static async Task<T> ReadResponseAsync<T>(HttpResponseMessage response, ISerializer serializer)
        {
            if (response.Content == null)
            {
                return default;
            }

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(body))
            {
                return default;
            }

            return serializer.DeserializeObject<T>(body);
        }

        private HttpContent CreateContent(object serializableObject)
        {
            switch (serializableObject)
            {
                case HttpContent httpContent:
                    if (httpContent.Headers.ContentType == null && !string.IsNullOrEmpty(ContentType))
                    {
                        httpContent.Headers.ContentType = MediaTypeHeaderValue.Parse(ContentType);
                    }

                    return httpContent;
                case Stream stream:
                    var streamContent = new StreamContent(stream);
                    streamContent.Headers.ContentType = MediaTypeHeaderValue.Parse(ContentType ?? CoreConstants.MimeTypeNames.Application.Stream);
                    return streamContent;
                case string text:
                    var textContent = new StringContent(text, Encoding.UTF8);
                    textContent.Headers.ContentType = MediaTypeHeaderValue.Parse(ContentType ?? CoreConstants.MimeTypeNames.Application.Json);
                    return textContent;
                default:
                    var json = Client.HttpProvider.Serializer.SerializeObject(serializableObject);
                    var jsonContent = new StringContent(json ?? string.Empty, Encoding.UTF8);
                    jsonContent.Headers.ContentType = MediaTypeHeaderValue.Parse(ContentType ?? CoreConstants.MimeTypeNames.Application.Json);
                    return jsonContent;
            }
        }

        private void ApplyContentHeaders(HttpRequestMessage request)
        {
            if (request.Content == null)
            {
                return;
            }

            foreach (var header in Headers)
            {
                if (HttpHeaderNames.IsContentHeader(header.Name))
                {
                    request.Content.Headers.Remove(header.Name);
                    request.Content.Headers.TryAddWithoutValidation(header.Name, header.Value);
                }
            }
        }

        /// <summary>
        /// The Graph SDK writes every option as name=value without encoding. This stub encodes the
        /// name and value unless IsEncoded is set, skips options without a name, and leaves off the
        /// '=' when the value is null.
        /// </summary>
        internal string BuildQueryString()
        {
            if (QueryOptions == null || QueryOptions.Count == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder("?");
            foreach (var option in QueryOptions)
            {
                if (option == null || string.IsNullOrEmpty(option.Name))
                {
                    continue;
                }

                if (builder.Length > 1)
                {
                    builder.Append('&');
                }

                if (option.IsEncoded)
                {
                    builder.Append(option.Name);
                    if (option.Value != null)
                    {
                        builder.Append('=').Append(option.Value);
                    }
                }
                else
                {
                    builder.Append(UrlEncoding.EncodeQueryComponent(option.Name));
                    if (option.Value != null)
                    {
                        builder.Append('=').Append(UrlEncoding.EncodeQueryComponent(option.Value));
                    }
                }
            }

            return builder.Length > 1 ? builder.ToString() : string.Empty;
        }

        /// <summary>
        /// Splits the query string off <paramref name="requestUrl"/> (e.g. an @odata.nextLink) into
        /// <see cref="QueryOptions"/> that are written back unchanged, and returns the rest.
        /// </summary>
        private string InitializeUrl(string requestUrl)
        {
            if (string.IsNullOrEmpty(requestUrl))
            {
                throw new ServiceException(new Error
                {
                    Code = ErrorCodes.InvalidRequest,
                    Message = "Base URL is not initialized for the request.",
                });
            }

            // The query is found by plain text search, so a relative URL passes here. The Graph
            // SDK parses requestUrl as a Uri and throws on a relative one. A part with no '='
            // keeps a null value, so it is written back without '='.
            var queryStart = requestUrl.IndexOf('?');
            if (queryStart < 0)
            {
                return requestUrl;
            }

            var query = requestUrl.Substring(queryStart + 1);
            var fragment = query.IndexOf('#');
            if (fragment >= 0)
            {
                query = query.Substring(0, fragment);
            }

            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                var name = equals < 0 ? pair : pair.Substring(0, equals);
                var value = equals < 0 ? null : pair.Substring(equals + 1);
                QueryOptions.Add(new QueryOption(name, value) { IsEncoded = true });
            }

            return requestUrl.Substring(0, queryStart);
        }
    }
}

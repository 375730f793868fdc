// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net.Http;

namespace Microsoft.Graph
{
    /// <summary>What a request built by <see cref="BaseRequest"/> carries to the handler pipeline.</summary>
    internal sealed class GraphRequestContext
    {
        public IBaseClient Client { get; set; }

        public CancellationToken CancellationToken { get; set; }

        public IDictionary<string, object> MiddlewareOptions { get; set; } = new Dictionary<string, object>();
    }

    internal static class HttpRequestMessageExtensions
    {
        private static readonly HttpRequestOptionsKey<GraphRequestContext> ContextKey =
            new HttpRequestOptionsKey<GraphRequestContext>("Microsoft.Graph.GraphRequestContext");

        /// <summary>Set by the redirect handler when a redirect leaves the original host.</summary>
        internal static readonly HttpRequestOptionsKey<bool> SkipAuthenticationKey =
            new HttpRequestOptionsKey<bool>("Microsoft.Graph.SkipAuthentication");

        public static void SetRequestContext(this HttpRequestMessage request, GraphRequestContext context)
        {
            request.Options.Set(ContextKey, context);
        }

        public static GraphRequestContext GetRequestContext(this HttpRequestMessage request)
        {
            return request.Options.TryGetValue(ContextKey, out var context) ? context : null;
        }

        public static T GetMiddlewareOption<T>(this HttpRequestMessage request)
            where T : class
        {
            var options = request.GetRequestContext()?.MiddlewareOptions;
            return options != null && options.TryGetValue(typeof(T).Name, out var option) ? option as T : null;
        }

        public static bool ShouldSkipAuthentication(this HttpRequestMessage request)
        {
            return request.Options.TryGetValue(SkipAuthenticationKey, out var skip) && skip;
        }

        /// <summary>Copies method, URL, headers, options and (buffered) content into a new message.</summary>
        public static async Task<HttpRequestMessage> CloneAsync(this HttpRequestMessage request)
        {
            var clone = new HttpRequestMessage(request.Method, request.RequestUri) { Version = request.Version };
            foreach (var header in request.Headers)
            {
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            foreach (var option in request.Options)
            {
                ((IDictionary<string, object>)clone.Options)[option.Key] = option.Value;
            }

            if (request.Content != null)
            {
                var bytes = await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                clone.Content = new ByteArrayContent(bytes);
                foreach (var header in request.Content.Headers)
                {
                    clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            return clone;
        }

        /// <summary>True when the content can be sent again (buffers a stream body so that it can).</summary>
        public static async Task<bool> MakeContentResendableAsync(this HttpRequestMessage request)
        {
            if (request.Content == null)
            {
                return true;
            }

            if (request.Content is StreamContent)
            {
                try
                {
                    await request.Content.LoadIntoBufferAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>Per-request retry settings read by <see cref="RetryHandler"/>.</summary>
    internal sealed class RetryHandlerOption
    {
        internal const int DefaultDelay = 3;
        internal const int DefaultMaxRetry = 3;
        internal const int MaxMaxRetry = 10;
        internal const int MaxDelay = 180;

        public int Delay { get; set; } = DefaultDelay;

        public int MaxRetry { get; set; } = DefaultMaxRetry;

        /// <summary>Total time allowed for retries; <see cref="TimeSpan.Zero"/> means no limit.</summary>
        public TimeSpan RetriesTimeLimit { get; set; } = TimeSpan.Zero;

        public Func<int, int, HttpResponseMessage, bool> ShouldRetry { get; set; } = (delay, attempt, response) => true;
    }
}

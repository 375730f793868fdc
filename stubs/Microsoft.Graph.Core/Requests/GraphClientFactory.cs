// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net;
using System.Net.Http;

namespace Microsoft.Graph
{
    /// <summary>Builds HttpClients whose handler pipeline authenticates, retries, follows redirects and decompresses.</summary>
    public static class GraphClientFactory
    {
        internal const string SdkVersionHeaderName = "SdkVersion";
        internal const string SdkVersionHeaderValue = "graph-dotnet-core/2.0.15";

        private static readonly Dictionary<string, string> CloudEndpoints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Global", "https://graph.microsoft.com" },
            { "US_GOV", "https://graph.microsoft.us" },
            { "US_GOV_DOD", "https://dod-graph.microsoft.us" },
            { "China", "https://microsoftgraph.chinacloudapi.cn" },
            { "Germany", "https://graph.microsoft.de" },
        };

        /// <summary>Authentication, compression, retry and redirect handlers, in that order.</summary>
        public static IList<DelegatingHandler> CreateDefaultHandlers(IAuthenticationProvider authenticationProvider)
        {
            return new List<DelegatingHandler>
            {
                new AuthenticationHandler(authenticationProvider),
                new CompressionHandler(),
                new RetryHandler(),
                new RedirectHandler(),
            };
        }

        public static HttpClient Create(
            IAuthenticationProvider authenticationProvider,
            string version = "v1.0",
            string nationalCloud = "Global",
            IWebProxy proxy = null,
            HttpMessageHandler finalHandler = null)
        {
            return Create(CreateDefaultHandlers(authenticationProvider), version, nationalCloud, proxy, finalHandler);
        }

        public static HttpClient Create(
            IEnumerable<DelegatingHandler> handlers,
            string version = "v1.0",
            string nationalCloud = "Global",
            IWebProxy proxy = null,
            HttpMessageHandler finalHandler = null)
        {
            if (finalHandler == null)
            {
                finalHandler = GetNativePlatformHttpHandler(proxy);
            }
            else if (proxy != null)
            {
                throw new ArgumentException("A proxy cannot be given together with a final handler; set it on the final handler.", nameof(proxy));
            }

            var pipeline = CreatePipeline(handlers, finalHandler);
            var client = new HttpClient(pipeline)
            {
                BaseAddress = DetermineBaseAddress(nationalCloud, version),
                Timeout = TimeSpan.FromSeconds(100),
            };
            client.DefaultRequestHeaders.TryAddWithoutValidation(SdkVersionHeaderName, SdkVersionHeaderValue);
            return client;
        }

        /// <summary>
        /// Chains <paramref name="handlers"/> in order (null entries are skipped) in front of
        /// <paramref name="finalHandler"/> (a new platform handler when null) and returns the first.
        /// </summary>
        public static HttpMessageHandler CreatePipeline(IEnumerable<DelegatingHandler> handlers, HttpMessageHandler finalHandler = null)
        {
            finalHandler ??= GetNativePlatformHttpHandler();
            if (handlers == null)
            {
                return finalHandler;
            }

            // Null entries are dropped here. The library's CreatePipeline instead throws an
            // ArgumentNullException for a null handler and an ArgumentException for a handler type
            // that appears twice. This stub checks neither.
            var list = handlers.Where(h => h != null).ToList();
            if (list.Count == 0)
            {
                return finalHandler;
            }

            for (var i = 0; i < list.Count - 1; i++)
            {
                list[i].InnerHandler = list[i + 1];
            }

            list[list.Count - 1].InnerHandler = finalHandler;
            return list[0];
        }

        /// <summary>The platform handler with automatic redirects and decompression turned off (the pipeline does both).</summary>
        internal static HttpMessageHandler GetNativePlatformHttpHandler(IWebProxy proxy = null)
        {
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.None,
            };
            if (proxy != null)
            {
                handler.Proxy = proxy;
                handler.UseProxy = true;
            }

            return handler;
        }

        private static Uri DetermineBaseAddress(string nationalCloud, string version)
        {
            if (!CloudEndpoints.TryGetValue(nationalCloud ?? "Global", out var endpoint))
            {
                throw new ArgumentException($"{nationalCloud} is an unexpected national cloud.", nameof(nationalCloud));
            }

            return new Uri($"{endpoint}/{version}/");
        }
    }
}

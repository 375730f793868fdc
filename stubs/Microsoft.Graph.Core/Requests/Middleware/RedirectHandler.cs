// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net;
using System.Net.Http;

namespace Microsoft.Graph
{
    /// <summary>
    /// Follows 301/302/303/307/308 redirects (up to five). A redirect to another host or scheme
    /// drops the Authorization header and is not authenticated again (pre-authenticated download URLs).
    /// </summary>
    public class RedirectHandler : DelegatingHandler
    {
        private const int MaxRedirects = 5;

        public RedirectHandler()
        {
        }

        public RedirectHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var redirects = 0;

            // This stub returns the 3xx response as it is when five redirects are used up or a
            // redirect has no Location header. The library's handler throws a ServiceException in
            // both cases.
            while (IsRedirect(response.StatusCode) && response.Headers.Location != null && redirects < MaxRedirects)
            {
                var location = response.Headers.Location;
                if (!location.IsAbsoluteUri)
                {
                    location = new Uri(request.RequestUri, location);
                }

                var next = await request.CloneAsync().ConfigureAwait(false);
                next.RequestUri = location;

                if (response.StatusCode == HttpStatusCode.SeeOther ||
                    ((response.StatusCode == HttpStatusCode.Moved || response.StatusCode == HttpStatusCode.Found) && request.Method == HttpMethod.Post))
                {
                    next.Method = HttpMethod.Get;
                    next.Content = null;
                }

                if (!string.Equals(location.Host, request.RequestUri.Host, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(location.Scheme, request.RequestUri.Scheme, StringComparison.OrdinalIgnoreCase))
                {
                    next.Headers.Authorization = null;
                    next.Options.Set(HttpRequestMessageExtensions.SkipAuthenticationKey, true);
                }

                response.Dispose();
                request = next;
                response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                redirects++;
            }

            return response;
        }

        private static bool IsRedirect(HttpStatusCode statusCode)
        {
            return statusCode == HttpStatusCode.MovedPermanently ||
                   statusCode == HttpStatusCode.Found ||
                   statusCode == HttpStatusCode.SeeOther ||
                   statusCode == HttpStatusCode.TemporaryRedirect ||
                   statusCode == HttpStatusCode.PermanentRedirect;
        }
    }
}

/*
 * Inspects each response for the throttling statuses 503, 504 and 429. On a match it logs a
 * warning, reads a whole-seconds Retry-After header into an optional delay, and raises OnThrottled
 * with the request and that delay. The response is always returned unchanged, so this handler only
 * reports throttling and leaves any waiting or retrying to other code.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace JalveBex.Core.Office365.Providers.Throttling
{
    public class ThrottlingCatchHandler : DelegatingHandler
    {
        /// <summary>
        /// Raised with a null sender; delay is null when the header is missing or is not an
        /// integer.
        /// </summary>
        public event EventHandler<(HttpRequestMessage request, TimeSpan? delay)> OnThrottled;

        private const string RetryAfterHeader = "Retry-After";
        private readonly ILogger _logger;

        public ThrottlingCatchHandler(ILogger logger)
        {
            _logger = logger;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);

            if (!ShouldRetry(response)) return response;

            TimeSpan? delay = null;
            if (response.Headers.TryGetValues(RetryAfterHeader, out var values))
            {
                // Only the first header value is read. A value of "30" gives a 30-second delay,
                // while a date-form value fails the parse, which leaves delay null and logs no
                // warning.
                if (int.TryParse(values.First(), out var seconds))
                {
                    _logger.Warning("Waiting before retry for {@Delay} on response with status code {@StatusCode}",
                        seconds, response.StatusCode);
                    delay = TimeSpan.FromSeconds(seconds);
                }
            }
            else
            {
                _logger.Warning("Waiting before retry on response with status code {@StatusCode}",
                    response.StatusCode);
            }

            if (OnThrottled != null)
                Task.Run(() => OnThrottled.Invoke(null, (request, delay)), cancellationToken);
            return response;
        }

        private bool ShouldRetry(HttpResponseMessage response)
        {
            return
                response.StatusCode == HttpStatusCode.ServiceUnavailable || // 503
                response.StatusCode == HttpStatusCode.GatewayTimeout || // 504
                response.StatusCode == HttpStatusCode.TooManyRequests; // Too many requests
        }
    }
}

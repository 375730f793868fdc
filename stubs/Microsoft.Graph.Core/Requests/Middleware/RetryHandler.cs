// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Diagnostics;
using System.Net;
using System.Net.Http;

namespace Microsoft.Graph
{
    /// <summary>
    /// Resends requests answered with 429, 503 or 504, waiting for the Retry-After header when the
    /// service sends one and an exponential back-off otherwise.
    /// </summary>
    public class RetryHandler : DelegatingHandler
    {
        private const string RetryAfter = "Retry-After";
        private const string RetryAttempt = "Retry-Attempt";

        private readonly RetryHandlerOption defaultOption = new RetryHandlerOption();

        public RetryHandler()
        {
        }

        public RetryHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var option = request.GetMiddlewareOption<RetryHandlerOption>() ?? defaultOption;
            var resendable = await request.MakeContentResendableAsync().ConfigureAwait(false);

            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var stopwatch = Stopwatch.StartNew();
            var retryCount = 0;

            // When the retries run out, this stub returns the last 429, 503 or 504 response. The
            // library's RetryHandler throws a ServiceException reporting too many retries instead.
            while (resendable && ShouldRetry(response.StatusCode) && retryCount < option.MaxRetry)
            {
                var delay = GetDelay(response, retryCount, option.Delay);
                if (!option.ShouldRetry((int)delay.TotalSeconds, retryCount, response))
                {
                    break;
                }

                if (option.RetriesTimeLimit > TimeSpan.Zero && stopwatch.Elapsed + delay > option.RetriesTimeLimit)
                {
                    break;
                }

                response.Dispose();
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);

                retryCount++;
                request.Headers.Remove(RetryAttempt);
                request.Headers.TryAddWithoutValidation(RetryAttempt, retryCount.ToString());
                response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }

            return response;
        }

        private static bool ShouldRetry(HttpStatusCode statusCode)
        {
            return statusCode == HttpStatusCode.TooManyRequests ||
                   statusCode == HttpStatusCode.ServiceUnavailable ||
                   statusCode == HttpStatusCode.GatewayTimeout;
        }

        private static TimeSpan GetDelay(HttpResponseMessage response, int retryCount, int delaySeconds)
        {
            var retryAfter = response.Headers.RetryAfter;
            if (retryAfter?.Delta != null)
            {
                return retryAfter.Delta.Value;
            }

            if (retryAfter?.Date != null)
            {
                var wait = retryAfter.Date.Value - DateTimeOffset.UtcNow;
                return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
            }

            if (response.Headers.TryGetValues(RetryAfter, out var values) &&
                double.TryParse(values.FirstOrDefault(), out var seconds))
            {
                return TimeSpan.FromSeconds(seconds);
            }

            var backoff = delaySeconds * Math.Pow(2, retryCount);
            return TimeSpan.FromSeconds(Math.Min(backoff, RetryHandlerOption.MaxDelay));
        }
    }
}

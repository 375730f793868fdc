// Replacement for PnP.Framework (not served here): only the members the agent calls, written from its callers.
using System.Net;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Retrying execution of a context's queued queries (caller: 003 Infrastructure/Extensions/ClientContextExtensions.cs).
    /// </summary>
    public static class ExecuteQueryRetryExtensions
    {
        private const int FirstDelayMilliseconds = 500;
        private const int MaxDelayMilliseconds = 60_000;

        /// <summary>
        /// Runs <see cref="ClientRuntimeContext.ExecuteQueryAsync"/> up to <paramref name="retryCount"/> times while the
        /// server throttles or is unavailable (HTTP 429 or 503): between attempts it waits the answer's Retry-After
        /// seconds when given, else 500 ms doubled after each attempt (at most 60 s). The queued queries are sent again
        /// on each attempt. Any other error is thrown at once; when all attempts were throttled the last WebException
        /// is thrown.
        /// </summary>
        public static async Task ExecuteQueryRetryAsync(this ClientRuntimeContext clientContext, int retryCount = 10)
        {
            ArgumentNullException.ThrowIfNull(clientContext);
            if (retryCount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(retryCount), retryCount, "At least one attempt is needed.");
            }

            var delay = FirstDelayMilliseconds;
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    await clientContext.ExecuteQueryAsync().ConfigureAwait(false);
                    return;
                }
                catch (WebException ex) when (IsTransient(ex) && attempt < retryCount)
                {
                    var wait = RetryAfter(ex) ?? TimeSpan.FromMilliseconds(delay);
                    await Task.Delay(wait).ConfigureAwait(false);
                    delay = Math.Min(delay * 2, MaxDelayMilliseconds);
                }
            }
        }

        private static bool IsTransient(WebException exception) =>
            exception.Response is HttpWebResponse response &&
            (response.StatusCode == (HttpStatusCode)429 || response.StatusCode == HttpStatusCode.ServiceUnavailable);

        private static TimeSpan? RetryAfter(WebException exception)
        {
            var header = (exception.Response as HttpWebResponse)?.Headers["Retry-After"];
            if (int.TryParse(header, out var seconds) && seconds >= 0)
            {
                return TimeSpan.FromSeconds(Math.Min(seconds, MaxDelayMilliseconds / 1000));
            }

            return null;
        }
    }
}

/*
 * Gives each request a deadline by linking the caller's token with one that cancels after Timeout.
 * A cancellation caused only by that deadline is rethrown as TimeoutException. The two subclasses
 * add no behaviour and only give the overall and per-request handlers separate types.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Providers.Throttling
{
    public abstract class TimeoutDelegatingHandler : DelegatingHandler
    {
        public TimeSpan Timeout { get; set; }

        public TimeoutDelegatingHandler(TimeSpan timeout)
        {
            Timeout = timeout;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            using var timeoutCancellationTokenSource = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken);
            timeoutCancellationTokenSource.CancelAfter(Timeout);

            try
            {
                return await base.SendAsync(request, timeoutCancellationTokenSource.Token);
            }
            catch (TaskCanceledException exception)
            {
                // If the caller cancelled, the original TaskCanceledException propagates.
                // Otherwise, with a 30-second Timeout, the new exception's message reads
                // "Requested timeout (00:00:30) exceeded".
                if (cancellationToken.IsCancellationRequested) throw;

                throw new TimeoutException($"Requested timeout ({Timeout}) exceeded", exception);
            }
        }
    }

    public class OverallTimeoutDelegatingHandler : TimeoutDelegatingHandler
    {
        public OverallTimeoutDelegatingHandler(TimeSpan timeout) : base(timeout)
        {
        }
    }

    public class RequestTimeoutDelegatingHandler : TimeoutDelegatingHandler
    {
        public RequestTimeoutDelegatingHandler(TimeSpan timeout) : base(timeout)
        {
        }
    }
}

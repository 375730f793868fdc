/*
 * Resends an HTTP request through the inner handler when the response status or the thrown
 * exception calls for a retry. SendAsync runs the attempt loop, giving each attempt its own
 * timeout. OnResponse or OnError then maps the outcome to a RetryBehavior, which says to wait,
 * retry at once, return the response or rethrow. When a task id is set, waits are reported as task
 * status events through the mediator.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.Enum;
using MediatR;
using Serilog;

#nullable enable

namespace JalveBex.Core.Selridor
{
    /// <summary>
    /// Supplies a random integer between the given bounds; it is used to spread out retry waits.
    /// </summary>
    public delegate int RandomInt(int lowerBound, int upperBound);

    /// <summary>
    /// Waits the given number of milliseconds and honours the cancellation token.
    /// </summary>
    public delegate Task DelayAsync(int ms, CancellationToken cancellationToken);

    public sealed class RetryHandler : DelegatingHandler
    {
        /// <summary>
        /// Builds a handler from a task id, a feature id and an inner handler.
        /// </summary>
        public delegate RetryHandler Factory(string? taskId, string featureId, HttpMessageHandler handler);

        private readonly DelayAsync _delay;
        private readonly string? _featureId;
        private readonly int _retryLimit;
        private readonly RandomInt _rng;
        private readonly string? _taskId;
        private readonly TimeSpan _timeout;
        private readonly string? _userAgent;
        public readonly IMediator Mediator;

        /// <summary>
        /// If the options give no delay or random function, Task.Delay and ThreadSafeRandom.Next
        /// are used.
        /// </summary>
        public RetryHandler(HttpMessageHandler handler, RetryHandlerOptions options) : base(handler)
        {
            Logger = options.Logger;
            Mediator = options.Mediator;
            _taskId = options.TaskId;
            _featureId = options.FeatureId;
            _retryLimit = options.RetryLimit;
            _delay = options.DelayAsync ?? Task.Delay;
            _rng = options.RandomInt ?? ThreadSafeRandom.Next;
            _userAgent = options.UserAgent;
            _timeout = options.Timeout;
        }

        private ILogger Logger { get; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var processedRequest = request;
            // Starts at -1 so that the increment in the loop condition numbers the first attempt
            // 0.
            var retryCount = -1;
            var attemptInfiniteRetry = false;

            // The header is added to the original request once, before any attempt.
            if (!string.IsNullOrWhiteSpace(_userAgent))
            {
                request.Headers.Add("User-Agent", _userAgent);
            }

            try
            {
                // Allows attempts 0 through _retryLimit, so a limit of 3 gives up to four sends.
                // While the latest response was 429, the loop keeps going past the limit.
                while (++retryCount <= _retryLimit || attemptInfiniteRetry)
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (retryCount > 0)
                        {
                            // A retry sends a copy made by CloneAsync instead of the message
                            // already sent; the log lines still read the URL from the original
                            // request.
                            processedRequest = await request.CloneAsync(retryCount);
                        }

                        HttpResponseMessage response;
                        try
                        {
                            // Links the caller's token with a per-attempt timeout of _timeout; the
                            // source is disposed when this attempt's send ends.
                            using var cts = GetCancellationTokenSource(cancellationToken);
                            Logger.Debug("Sending request to URL {url}", request.RequestUri.AbsoluteUri);
                            response = await base.SendAsync(processedRequest, cts.Token);
                            Logger.Debug("Get response from URL {url}", request.RequestUri.AbsoluteUri);
                        }
                        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                        {
                            Logger.Warning("Timeout while sending request to URL {url}", request.RequestUri.AbsoluteUri);
                            // A cancellation the caller did not request is treated as the timeout.
                            // It becomes a TimeoutException, which OnError retries at once while
                            // attempts remain.
                            throw new TimeoutException();
                        }

                        // Set again after every response: a 429 lets the loop run past the limit
                        // and any other status ends that. An attempt that throws leaves the flag
                        // unchanged.
                        attemptInfiniteRetry = response.StatusCode == HttpStatusCode.TooManyRequests;

                        var behavior = OnResponse(response, retryCount);
                        switch (behavior)
                        {
                            case RetryBehavior.Delay delay:
                                Logger.Warning(
                                    "Waiting before retry for {@delay} on response with status code {@statusCode} before retry (#{@retryCount})",
                                    delay.Milliseconds, response.StatusCode, retryCount);
                                // Status events are sent only when there is a task id, and for
                                // every Delay outcome, including retries after 500, 503 and 504.
                                // THROTTLED is sent before the wait and RUNNING after it.
                                if (_taskId != null)
                                {
                                    await Mediator.Publish(
                                        new TaskStatusEvent(_taskId, _featureId,
                                            new Selridor.DTO.TaskState
                                            {
                                                Message = "Agent has been throttled by Office365 service. Waiting.",
                                                StateType = TaskStateType.THROTTLED
                                            }), cancellationToken);
                                }

                                await _delay(delay.Milliseconds, cancellationToken);
                                if (_taskId != null)
                                {
                                    await Mediator.Publish(
                                        new TaskStatusEvent(_taskId, _featureId,
                                            new Selridor.DTO.TaskState
                                            {
                                                Message = "Task in progress", StateType = TaskStateType.RUNNING
                                            }), cancellationToken);
                                }
                                continue;
                            case RetryBehavior.Immediate _:
                                Logger.Warning(
                                    "Attempting to retry immediately on response with status code {@statusCode} (#{@retryCount})",
                                    response.StatusCode, retryCount);
                                continue;
                            case RetryBehavior.Abort _:
                                var description = await response.Content.ReadAsStringAsync();
                                Logger.Warning(
                                    "Aborting request with status: {@statusCode} and description: {@description}",
                                    response.StatusCode, description);
                                // Abort leaves the switch, and so do Stop and success, which match
                                // no case; in all three the response is returned to the caller,
                                // not thrown.
                                break;
                        }

                        return response;
                    }
                    catch (Exception exception)
                    {
                        // Exceptions from the send, the timeout, the cloning, the status events or
                        // the wait all land here, and OnError classifies them.
                        var behavior = OnError(exception, retryCount);
                        switch (behavior)
                        {
                            case RetryBehavior.Delay delay:
                                Logger.Warning(exception,
                                    "Call failed, waiting for {@delay} before retry (#{@retryCount})", delay.Milliseconds,
                                    retryCount);
                                await _delay(delay.Milliseconds, cancellationToken);
                                break;
                            case RetryBehavior.Immediate _:
                                Logger.Warning(exception, "Call failed, attempting to retry immediately (#{@retryCount})",
                                    retryCount);
                                break;
                            case RetryBehavior.Stop _:
                            case RetryBehavior.Abort _:
                            default:
                                // Rethrows the original exception with its stack trace. A
                                // cancellation by the caller ends here, because OnError returns
                                // Abort for it.
                                throw;
                        }
                    }
                }

                // Reached only when a retry is chosen on the last allowed attempt, for example a
                // limit of 0 with a 401 on the single attempt. A negative limit lands here without
                // sending anything.
                throw new OperationCanceledException("Retry limit exceeded.");
            }
            finally
            {
                // Disposes the last message sent: the original request when there was no retry,
                // otherwise the latest clone.
                processedRequest.Dispose();
            }
        }

        /// <summary>
        /// Timeouts and HttpRequestException are retried at once while attempts remain, and
        /// AuthenticationException only on the first attempt. Anything else aborts,
        /// OperationCanceledException included.
        /// </summary>
        private RetryBehavior OnError(Exception exception, int retryCount)
        {
            switch (exception)
            {
                case TimeoutException _ when retryCount < _retryLimit:
                    return RetryBehavior.Immediate.Instance;
                case AuthenticationException _ when retryCount < 1:
                    return RetryBehavior.Immediate.Instance;
                case HttpRequestException _ when retryCount < _retryLimit:
                    return RetryBehavior.Immediate.Instance;
                default:
                    return RetryBehavior.Abort.Instance;
            }
        }

        /// <summary>
        /// Chooses what to do with a response from its status code and the attempt number; any
        /// status not listed here, success included, yields Stop.
        /// </summary>
        private RetryBehavior OnResponse(HttpResponseMessage response, int retryCount)
        {
            switch (response.StatusCode)
            {
                // A 429 always waits, on any attempt; 503, 500 and 504 wait only while attempts
                // remain. The first wait is 1 s. Later waits take seconds from _rng(n*60-10,
                // n*60+10) for attempt n, so attempt 2 draws from _rng(110, 130).
                case HttpStatusCode.TooManyRequests:
                case HttpStatusCode.ServiceUnavailable
                    when retryCount < _retryLimit:
                case HttpStatusCode.InternalServerError
                    when retryCount < _retryLimit:
                case HttpStatusCode.GatewayTimeout
                    when retryCount < _retryLimit:
                    var delay = retryCount == 0 ? 1 : _rng(retryCount * 60 - 10, retryCount * 60 + 10);
                    // A non-blank Retry-After header replaces the computed wait and is read as
                    // whole seconds, so a value of 30 gives 30000 ms.
                    if (response.Headers.TryGetValues("Retry-After", out var values))
                    {
                        var retryAfter = values.FirstOrDefault();
                        if (!string.IsNullOrWhiteSpace(retryAfter))
                        {
                            return new RetryBehavior.Delay(int.Parse(retryAfter) * 1000);
                        }
                    }

                    return new RetryBehavior.Delay(delay * 1000);
                // Reached for these codes once the attempt limit is used up.
                case HttpStatusCode.ServiceUnavailable:
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.GatewayTimeout:
                    return RetryBehavior.Abort.Instance;
                // A 401 is retried once, on the first attempt only.
                case HttpStatusCode.Unauthorized when retryCount < 1:
                    return RetryBehavior.Immediate.Instance;
                default:
                    return RetryBehavior.Stop.Instance;
            }
        }

        private CancellationTokenSource GetCancellationTokenSource(CancellationToken cancellationToken)
        {
            var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cancellationTokenSource.CancelAfter(_timeout);
            return cancellationTokenSource;
        }

        /// <summary>
        /// Closed set of outcomes, since the class is private and its constructor protected. Abort,
        /// Stop and Immediate are shared singletons; only Delay carries data, the wait in
        /// milliseconds.
        /// </summary>
        private abstract class RetryBehavior
        {
            protected RetryBehavior()
            {
            }

            public sealed class Delay : RetryBehavior
            {
                public Delay(int milliseconds)
                {
                    Milliseconds = milliseconds;
                }

                public int Milliseconds { get; }
            }

            public sealed class Abort : RetryBehavior
            {
                public static readonly RetryBehavior Instance = new Abort();

                private Abort()
                {
                }
            }

            public sealed class Stop : RetryBehavior
            {
                public static readonly RetryBehavior Instance = new Stop();

                private Stop()
                {
                }
            }

            public sealed class Immediate : RetryBehavior
            {
                public static readonly RetryBehavior Instance = new Immediate();

                private Immediate()
                {
                }
            }
        }
    }
}

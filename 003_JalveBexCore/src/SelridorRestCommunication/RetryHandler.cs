using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Infrastructure.Interfaces.Reports;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.SelridorRestCommunication.Enum;
using MediatR;
using Serilog;

namespace JalveBex.Core.SelridorRestCommunication
{
    /// <summary>
    /// Options for the <see cref="RetryHandler" />.
    /// </summary>
    public sealed class RetryHandlerOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RetryHandlerOptions" /> class.
        /// </summary>
        /// <param name="logger">Logger used to log retry progress.</param>
        /// <param name="mediator">MediatR client</param>
        /// <param name="configuration">Agent configuration object.</param>
        /// <param name="taskId"></param>
        /// <param name="featureId"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public RetryHandlerOptions(ILogger logger, IMediator mediator, Configuration configuration, string taskId = null, string featureId = null)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            Mediator = mediator ?? throw new ArgumentNullException(nameof(mediator));
            // The configuration is dereferenced without a null check, so a null configuration
            // throws NullReferenceException here.
            RetryLimit = configuration.Retries;
            TaskId = taskId;
            UserAgent = configuration.UserAgent;
            FeatureId = featureId;
            Timeout = configuration.GraphTimeoutRequest;
        }

        /// <summary>
        /// Gets the maximum retry limit.
        /// </summary>
        public int RetryLimit { get; }

        /// <summary>
        /// Gets the logger used to log retry progress.
        /// </summary>
        public ILogger Logger { get; }

        /// <summary>
        /// Gets the MediatR client
        /// </summary>
        public IMediator Mediator { get; }

        /// <summary>
        /// <para>Gets or sets the <see cref="Task"/>-based delay implementation.</para>
        /// <para>For test purposes only.</para>
        /// </summary>
        public DelayAsync DelayAsync { get; set; }

        /// <summary>
        /// <para>Gets or sets the random number generator for generating back-off jitter.</para>
        /// <para>For test purposes only.</para>
        /// </summary>
        public RandomInt RandomInt { get; set; }

        /// <summary>
        /// Gets user agent header content.
        /// </summary>
        public string UserAgent { get; }

        /// <summary>
        /// Gets task internal identifier.
        /// </summary>
        public string TaskId { get; }

        /// <summary>
        /// Gets feature internal identifier.
        /// </summary>
        public string FeatureId { get; }

        /// <summary>
        /// Gets maximum time of single request period
        /// </summary>
        public TimeSpan Timeout { get; }
    }

    /// <summary>
    /// Handles intermittent failures by implementing retry mechanics.
    /// </summary>
    public sealed class RetryHandler : DelegatingHandler
    {
        /// <summary>
        /// Factory for instances of <see cref="RetryHandler"/>.
        /// </summary>
        /// <param name="taskId">Task identifier.</param>
        /// <param name="featureId">Feature identifier for the given task</param>
        /// <param name="handler">An optional handler to set as the innermost <see cref="HttpMessageHandler"/>.</param>
        public delegate RetryHandler Factory(string taskId, string featureId, HttpMessageHandler handler);

        /// <summary>
        /// Represents a retry behavior configuration.
        /// </summary>
        private abstract class RetryBehavior
        {
            /// <summary>
            /// The constructor is protected, so only the nested behaviours below can derive from
            /// it.
            /// </summary>
            protected RetryBehavior()
            {
                // Prohibit derived types outside of this class.
            }

            /// <summary>
            /// Gets a configuration for retrying after a back-off delay.
            /// </summary>
            public sealed class Delay : RetryBehavior
            {
                /// <summary>
                /// Initializes a new instance of the <see cref="Delay"/> class.
                /// </summary>
                /// <param name="milliseconds">The time to delay for, in milliseconds.</param>
                public Delay(int milliseconds)
                {
                    Milliseconds = milliseconds;
                }

                /// <summary>
                /// Gets the time to delay for, in milliseconds.
                /// </summary>
                public int Milliseconds { get; }
            }

            /// <summary>
            /// Gets a configuration for aborting the retry logic.
            /// </summary>
            public sealed class Abort : RetryBehavior
            {
                private Abort()
                {
                }

                public static readonly RetryBehavior Instance = new Abort();
            }

            /// <summary>
            /// Gets a configuration for returning the failed response to the client.
            /// </summary>
            public sealed class Stop : RetryBehavior
            {
                private Stop()
                {
                }

                public static readonly RetryBehavior Instance = new Stop();
            }

            /// <summary>
            /// Gets a configuration for retrying immediately, with no delay.
            /// </summary>
            public sealed class Immediate : RetryBehavior
            {
                private Immediate()
                {
                }

                public static readonly RetryBehavior Instance = new Immediate();
            }
        }

        private readonly DelayAsync _delay;
        private readonly string _featureId;
        private readonly int _retryLimit;
        private readonly RandomInt _rng;
        private readonly string _taskId;
        private readonly TimeSpan _timeout;
        private readonly string _userAgent;

        public readonly IMediator Mediator;

        /// <summary>
        /// Initializes a new instance of the <see cref="RetryHandler" /> class.
        /// </summary>
        /// <param name="handler">
        /// The inner handler which is responsible for processing the HTTP response messages.
        /// </param>
        /// <param name="options">The options to use in this instance.</param>
        public RetryHandler(HttpMessageHandler handler, RetryHandlerOptions options)
            : base(handler)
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

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The clone made for a retry replaces this reference, so the finally block disposes
            // whichever request was sent last.
            var processedRequest = request;

            // Starts at -1 so the pre-increment in the loop condition makes the first attempt
            // number 0; with a limit of 3 the loop runs attempts 0 to 3, four sends in all.
            var retryCount = -1;

            //if request is 429 -> then infinite time to retry
            var attemptInfiniteRetry = false;

            // The header is added to the original request; each retry clones from it, so every
            // attempt carries the same User-Agent.
            if (!string.IsNullOrWhiteSpace(_userAgent))
            {
                request.Headers.Add("User-Agent", _userAgent);
            }

            try
            {
                // A 429 response sets the infinite flag, which keeps the loop going past the retry
                // limit for as long as the server keeps throttling.
                while (++retryCount <= _retryLimit || attemptInfiniteRetry)
                {
                    try
                    {
                        // Default behavior aborts on cancelled token.
                        cancellationToken.ThrowIfCancellationRequested();

                        // A request message cannot be sent twice, so every attempt after the first
                        // sends a fresh clone of the original, content included.
                        if (retryCount > 0)
                        {
                            // Clone a new request off the original, including the content.
                            processedRequest = await request.CloneAsync(retryCount);
                        }

                        HttpResponseMessage response;

                        try
                        {
                            // The linked source fires on either the caller's token or the
                            // per-request timeout; it is disposed after each attempt so timers do
                            // not pile up.
                            using (var cts = GetCancellationTokenSource(cancellationToken))
                            {
                                Logger.Debug("Sending request to URL {url}", request.RequestUri.AbsoluteUri);
                                response = await base.SendAsync(processedRequest, cts.Token);
                                Logger.Debug("Get response from URL {url}", request.RequestUri.AbsoluteUri);
                            }
                        }
                        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                        {
                            Logger.Warning("Timeout while sending request to URL {url}", request.RequestUri.AbsoluteUri);
                            throw new TimeoutException();
                        }


                        // Recomputed on every response, so one non-429 response puts the loop back
                        // under the normal retry limit.
                        attemptInfiniteRetry = response.StatusCode == HttpStatusCode.TooManyRequests;
                        switch (OnResponse(response, retryCount))
                        {
                            // Delay before retrying.
                            case RetryBehavior.Delay delay:
                                Logger.Warning("Waiting before retry for {@delay} on response with status code {@statusCode} before retry (#{@retryCount})", delay.Milliseconds, response.StatusCode, retryCount);
                                // Status events are only published when a task is attached;
                                // without a task id the handler just waits.
                                if (_taskId != null)
                                {
                                    await Mediator.Publish(new TaskStatusEvent(_taskId, _featureId, new DTO.TaskState
                                    {
                                        Message = "Agent has been throttled by Office365 service. Waiting.",
                                        StateType = Enum.TaskStateType.THROTTLED
                                    }), cancellationToken);
                                    await _delay(delay.Milliseconds, cancellationToken);
                                    await Mediator.Publish(new TaskStatusEvent(_taskId, _featureId, new DTO.TaskState
                                    {
                                        Message = "Task in progress",
                                        StateType = Enum.TaskStateType.RUNNING
                                    }), cancellationToken);
                                }
                                else
                                {
                                    await _delay(delay.Milliseconds, cancellationToken);
                                }
                                continue;

                            // Immediate retry.
                            case RetryBehavior.Immediate _:
                                Logger.Warning("Attempting to retry immediately on response with status code {@statusCode} (#{@retryCount})", response.StatusCode, retryCount);
                                continue;

                            // Stop retrying, returning the last HTTP response.
                            case RetryBehavior.Abort _:
                                // The body is read only for logging; the response is still
                                // returned to the caller afterwards.
                                var errorBody = await response.Content.ReadAsStringAsync();
                                Logger.Warning("Aborting request with status: {@statusCode} and description: {@description}", response.StatusCode, errorBody);
                                return response;

                            // Stop retrying, returning the last HTTP response.
                            case RetryBehavior.Stop _:
                                return response;
                        }
                    }
                    catch (Exception exception) when (OnError(exception, retryCount) is var onError)
                    {
                        switch (onError)
                        {
                            // Delay before retrying.
                            case RetryBehavior.Delay delay:
                                Logger.Warning(exception, "Call failed, waiting for {@delay} before retry (#{@retryCount})", delay.Milliseconds, retryCount);

                                await _delay(delay.Milliseconds, cancellationToken);
                                continue;

                            // Immediate retry.
                            case RetryBehavior.Immediate _:
                                Logger.Warning(exception, "Call failed, attempting to retry immediately (#{@retryCount})", retryCount);
                                continue;

                            // Stop retrying, rethrowing the exception.
                            case RetryBehavior.Stop _:
                            case RetryBehavior.Abort _:
                                throw;
                        }
                    }
                }

                // Reached only when every allowed attempt ended in Delay or Immediate and none
                // returned or threw.
                throw new OperationCanceledException("Retry limit exceeded.");
            }
            finally
            {
                processedRequest.Dispose();
            }
        }

        /// <summary>
        /// <para>Triggered whenever a call to <see cref="HttpClient.SendAsync(HttpRequestMessage, CancellationToken)"/> fails with an exception.</para>
        /// <para>Intended to be overridden in scenarios where it is necessary to handle cases for automatic retry, and those cases which should cause an error to be thrown.</para>
        /// </summary>
        /// <param name="exception">The exception which caused the failure.</param>
        /// <param name="retryCount">The current retry count.</param>
        /// <returns>
        /// <para>A <see cref="RetryBehavior"/> configuration describing how the retry logic should proceed.</para>
        /// </returns>
        private RetryBehavior OnError(Exception exception, int retryCount)
        {
            // Authentication failures get one immediate retry only, on attempt 0; timeouts and
            // HTTP request errors retry until the limit is reached.
            return exception switch
            {
                TimeoutException _ when retryCount < _retryLimit => RetryBehavior.Immediate.Instance,
                AuthenticationException _ when retryCount < 1 => RetryBehavior.Immediate.Instance,
                HttpRequestException _ when retryCount < _retryLimit => RetryBehavior.Immediate.Instance,
                _ => RetryBehavior.Abort.Instance
            };
        }

        /// <summary>
        /// <para>Triggered whenever a call to <see cref="HttpClient.SendAsync(HttpRequestMessage, CancellationToken)"/> succeeds with an <see cref="HttpResponseMessage"/>.</para>
        /// <para>Inteded to be overriden in scenarios where it is necessary to determine whether to retry based on the content of the response.</para>
        /// </summary>
        /// <param name="response">The outcome of the request.</param>
        /// <param name="retryCount">The current retry count.</param>
        /// <returns>
        /// <para>A <see cref="RetryBehavior"/> configuration describing how the retry logic should proceed.</para>
        /// </returns>
        private RetryBehavior OnResponse(HttpResponseMessage response, int retryCount)
        {
            switch (response.StatusCode)
            {
                // A 401 on the first attempt is retried once at once; a later 401 falls to the
                // default and is returned to the caller.
                case HttpStatusCode.Unauthorized when retryCount < 1:
                    return RetryBehavior.Immediate.Instance;

                case HttpStatusCode.InternalServerError when retryCount < _retryLimit:
                case HttpStatusCode.GatewayTimeout when retryCount < _retryLimit:
                case HttpStatusCode.ServiceUnavailable when retryCount < _retryLimit:
                // A 429 has no retry-count guard, so it is always delayed and retried.
                case HttpStatusCode.TooManyRequests:
                    {
                        // Gets retry delay
                        var delay = retryCount == 0 ? 1 : _rng(retryCount * 60 - 10, retryCount * 60 + 10);

                        if (!response.Headers.TryGetValues("Retry-After", out var enumerable))
                        {
                            return new RetryBehavior.Delay(delay * 1000);
                        }

                        var headerValue = enumerable.FirstOrDefault();
                        // A Retry-After header overrides the computed delay and is read as whole
                        // seconds; a non-integer value makes int.Parse throw.
                        return string.IsNullOrWhiteSpace(headerValue) ? new RetryBehavior.Delay(delay * 1000) : new RetryBehavior.Delay(int.Parse(headerValue) * 1000);
                    }
                // Reached only once the retry limit is used up, because the guarded cases above
                // take these codes earlier.
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.GatewayTimeout:
                case HttpStatusCode.ServiceUnavailable:
                    return RetryBehavior.Abort.Instance;
                default:
                    // Every other status, successful or not, is passed back to the caller without
                    // a retry.
                    return RetryBehavior.Stop.Instance;
            }
        }

        private CancellationTokenSource GetCancellationTokenSource(CancellationToken cancellationToken)
        {
            var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timeout applies to each attempt on its own, not to the whole retry loop.
            cancellationSource.CancelAfter(_timeout);

            return cancellationSource;
        }
    }
}

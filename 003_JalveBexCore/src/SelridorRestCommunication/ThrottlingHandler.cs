using System;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Infrastructure.Reports;
using MediatR;
using Serilog;

namespace JalveBex.Core.SelridorRestCommunication
{
    /// <summary>
    /// Options for the <see cref="ThrottlingHandler" />.
    /// </summary>
    public sealed class ThrottlingHandlerOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ThrottlingHandlerOptions" /> class.
        /// </summary>
        /// <param name="logger">Logger used to log retry progress.</param>
        /// <param name="mediator">MediatR client</param>
        /// <param name="taskId">Task internal identifier.</param>
        /// <param name="requestLimit">Count of requests to wait for throttling</param>
        /// <param name="timeLimit">Limit of time for throttling</param>
        public ThrottlingHandlerOptions(ILogger logger, IMediator mediator, string taskId, int requestLimit, TimeSpan timeLimit)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            Mediator = mediator ?? throw new ArgumentNullException(nameof(mediator));
            TaskId = taskId;
            RequestLimit = requestLimit;
            TimeLimit = timeLimit;
        }

        /// <summary>
        /// Gets the logger used to log retry progress.
        /// </summary>
        public ILogger Logger { get; }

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
        /// Gets or sets the <see cref="DateTime.UtcNow"/> property.
        /// </summary>
        public UtcNow UtcNow { get; set; }

        public int RequestLimit { get; set; }

        public TimeSpan TimeLimit { get; set; }

        /// <summary>
        /// Gets task internal identifier.
        /// </summary>
        public string TaskId { get; }
    }

    public sealed class ThrottlingHandler : DelegatingHandler
    {
        private class CacheItemRequest
        {
            public DateTimeOffset Timestamp { get; set; }
            public int Count { get; set; }
        }

        private readonly DelayAsync _delay;
        public readonly IMediator _mediator;
        private readonly MemoryCache _memoryCache = new("ThrottlingHandlerCache");
        private readonly int _requestsLimit;
        private readonly RandomInt _rng;
        private readonly string _taskId;
        private readonly TimeSpan _timeLimit;
        private readonly UtcNow _utcNow;

        private ILogger Logger { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThrottlingHandler" /> class.
        /// </summary>
        /// <param name="handler">
        /// The inner handler which is responsible for processing the HTTP response messages.
        /// </param>
        /// <param name="options">The options to use in this instance.</param>
        public ThrottlingHandler(HttpMessageHandler handler, ThrottlingHandlerOptions options) : base(handler)
        {
            _mediator = options.Mediator;
            _delay = options.DelayAsync ?? Task.Delay;
            _taskId = options.TaskId;
            _rng = options.RandomInt ?? ThreadSafeRandom.Next;
            _requestsLimit = options.RequestLimit;
            _timeLimit = options.TimeLimit;
            _utcNow = options.UtcNow ?? GetDateTimeOffsetUtcNow;
            Logger = options.Logger;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _memoryCache.Dispose();
            }

            base.Dispose(disposing);
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var delay = GetDelay();

            // The delay is worked out under the lock, but the wait happens outside it, so other
            // requests are not blocked while this one sleeps.
            await _delay((int) delay.TotalMilliseconds, cancellationToken);

            return await base.SendAsync(request, cancellationToken);
        }

        private TimeSpan GetDelay()
        {
            var delay = TimeSpan.Zero;

            // The lock keeps the read, count update and reset atomic when several requests for the
            // same task run at once.
            lock (_memoryCache)
            {
                var now = _utcNow();
                // The first request for a task starts a window with a count of 1 and is not
                // delayed; the cache entry expires after 10 minutes.
                if (_memoryCache.Get(_taskId) is not CacheItemRequest cacheItemRequest)
                {
                    _memoryCache.Add(_taskId, new CacheItemRequest
                    {
                        Timestamp = now,
                        Count = 1
                    }, now.AddMinutes(10));

                    return delay;
                }

                // Once the count reaches the limit, callers wait for the later window their slot
                // falls in, and are still counted.
                if (cacheItemRequest.Count >= _requestsLimit)
                {
                    // Time until the window of this request's slot starts; with a 60 second limit and
                    // a window that started 45 seconds ago, the next window is 15 seconds away.
                    var timeToStop = TimeSpan.FromTicks(_timeLimit.Ticks * (cacheItemRequest.Count / _requestsLimit)) - (now - cacheItemRequest.Timestamp);

                    // A window that has already passed is dropped, so the next request starts a
                    // new one; this request goes ahead at once.
                    if (timeToStop < TimeSpan.Zero)
                    {
                        _memoryCache.Remove(_taskId);
                        return delay;
                    }

                    // Adds 1 to 30 seconds of jitter so waiting requests do not all resume
                    // together.
                    delay = timeToStop + TimeSpan.FromMilliseconds(_rng(1000, 30000));

                    Logger.Warning("Request limit exceeded for taskId {taskId}. Waiting specific time {delay}", _taskId, (int) delay.TotalMilliseconds);

                    cacheItemRequest.Count++;
                    _memoryCache[_taskId] = cacheItemRequest;
                }
                else
                {
                    cacheItemRequest.Count++;
                    // The entry is stored again after the increment, which keeps it in the cache
                    // under the same key.
                    _memoryCache[_taskId] = cacheItemRequest;
                }
            }

            return delay;
        }

        private DateTimeOffset GetDateTimeOffsetUtcNow()
        {
            return DateTimeOffset.UtcNow;
        }
    }
}

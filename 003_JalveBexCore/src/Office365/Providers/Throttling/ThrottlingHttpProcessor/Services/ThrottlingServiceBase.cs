/*
 * Gates the HTTP requests of one service. Requests wait in a queue and leave it only while fewer
 * than MaxRunningRequests are counted as running. Before each request is sent, processing waits
 * until one shared throttled-until time, which OnThrottled moves forward. Subclasses choose which
 * requests they handle.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace JalveBex.Core.Office365.Providers.Throttling.ThrottlingHttpProcessor.Services
{
    /// <summary>
    /// Queues the requests of one service, lets at most MaxRunningRequests of them run at once,
    /// and holds every request back while the service is throttled.
    /// </summary>
    public abstract class ThrottlingServiceBase : IThrottlingService
    {
        private readonly ConcurrentQueue<QueuedRequest> _queue = new();
        private int _runningRequests;
        /// <summary>
        /// UTC ticks of that time. Zero means year one, so the wait computed from it is negative
        /// and no request waits.
        /// </summary>
        private long _throttledUntilTicks;

        protected ThrottlingServiceBase(ILogger logger)
        {
            Logger = logger;
        }

        protected ILogger Logger { get; }

        protected int MaxRunningRequests { get; set; } = 8;

        /// <summary>
        /// The wait after a throttled answer that named no retry time.
        /// </summary>
        protected TimeSpan DefaultThrottlingDelay { get; set; } = TimeSpan.FromSeconds(10);

        public abstract bool CanHandleRequest(HttpRequestMessage request);

        public void Enqueue(QueuedRequest queuedRequest) => _queue.Enqueue(queuedRequest);

        /// <summary>
        /// Waits until the throttling delay has passed; the request is sent afterwards.
        /// </summary>
        public virtual async Task ProcessRequestAsync(QueuedRequest queuedRequest)
        {
            var wait = new DateTime(Interlocked.Read(ref _throttledUntilTicks), DateTimeKind.Utc) - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                Logger.Debug("Request {Id} waits {Wait} for throttling", queuedRequest.Id, wait);
                await Task.Delay(wait);
            }
        }

        public QueuedRequest GetRequestToProcessOrDefault()
        {
            // Peeks first so that a request stays queued while the limit is reached, and dequeues
            // it only once it may start.
            return _queue.TryPeek(out var next) && ShouldProcessStart(next) && _queue.TryDequeue(out next)
                ? next
                : default;
        }

        public virtual bool ShouldProcessStart(QueuedRequest queuedRequest) =>
            Volatile.Read(ref _runningRequests) < MaxRunningRequests;

        /// <summary>
        /// The running count changes only through these two calls, so the limit holds only while
        /// every start is paired with a finish.
        /// </summary>
        public void OnProcessStart(QueuedRequest queuedRequest) => Interlocked.Increment(ref _runningRequests);

        public void OnProcessFinish(bool success) => Interlocked.Decrement(ref _runningRequests);

        public void OnThrottled(TimeSpan? delay)
        {
            // The loop only ever writes a later time, retrying when another thread changed the
            // value between the read and the exchange. For example, a 30-second throttle is not
            // shortened by a 5-second one that comes right after it.
            var until = (DateTime.UtcNow + (delay ?? DefaultThrottlingDelay)).Ticks;
            long current;
            while ((current = Interlocked.Read(ref _throttledUntilTicks)) < until &&
                   Interlocked.CompareExchange(ref _throttledUntilTicks, until, current) != current)
            {
            }
        }

        public virtual void Dispose()
        {
            // Only requests still waiting in the queue are disposed here.
            while (_queue.TryDequeue(out var queuedRequest))
            {
                queuedRequest.Dispose();
            }
        }
    }
}

/*
 * Delays outgoing requests so that one task sends at most a set number of requests per time
 * window, then hands them to the inner handler. GetDelay keeps a count and a window start in a
 * memory cache, updated under a lock, and works out how long the current request must wait.
 * SendAsync waits that long outside the lock and then forwards the request. The clock, delay and
 * random functions come from the options, with system defaults.
 */
using System;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Helpers;
using MediatR;
using Serilog;

#nullable enable

namespace JalveBex.Core.Selridor
{
    public sealed class ThrottlingHandler : DelegatingHandler
    {
        /// <summary>
        /// Owned by this handler and disposed with it. Every lookup uses the one _taskId key, so
        /// the cache holds at most one entry.
        /// </summary>
        private readonly MemoryCache _memoryCache = new MemoryCache("ThrottlingHandlerCache");
        private readonly DelayAsync _delay;
        public readonly IMediator _mediator;
        private readonly int _requestsLimit;
        private readonly RandomInt _rng;
        private readonly string? _taskId;
        private readonly TimeSpan _timeLimit;
        private readonly UtcNow _utcNow;

        private ILogger Logger { get; }

        public ThrottlingHandler(HttpMessageHandler handler, ThrottlingHandlerOptions options) : base(handler)
        {
            _mediator = options.Mediator;
            _delay = options.DelayAsync ?? Task.Delay;
            _taskId = options.TaskId ?? string.Empty;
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

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var delay = GetDelay();
            // Awaited outside the lock, so concurrent requests work out their slots one at a time
            // but wait in parallel; a zero delay still goes through _delay.
            await _delay((int)delay.TotalMilliseconds, cancellationToken);
            return await base.SendAsync(request, cancellationToken);
        }

        private TimeSpan GetDelay()
        {
            var delay = TimeSpan.Zero;
            lock (_memoryCache)
            {
                var timestampNow = _utcNow();
                // A null task id was made empty in the constructor, so the cache key is never null.
                if (!(_memoryCache.Get(_taskId) is CacheItemRequest memory))
                {
                    // The first request opens the window at the current time and is counted; the
                    // entry expires after 10 minutes.
                    _memoryCache.Add(_taskId,
                        new CacheItemRequest()
                        {
                            Timestamp = timestampNow,
                            Count = 1
                        }, timestampNow.AddMinutes(10));
                    return delay;
                }

                // Once the cap is reached, requests wait for the later window their slot falls in,
                // and are still counted.
                if (memory.Count >= _requestsLimit)
                {
                    // Time until the window of this request's slot starts; for example, a 60 s
                    // limit with 45 s elapsed leaves 15 s for the first request over the limit.
                    var expirationTimeSpan = TimeSpan.FromTicks(_timeLimit.Ticks * (memory.Count / _requestsLimit)) - (timestampNow - memory.Timestamp);

                    // A negative value means the slot's window has already begun. The entry is
                    // then dropped and the request goes out at once without being counted. For
                    // example, a limit of 100 with a count of 250 gives a slot two 60 s windows
                    // away: 120 s minus 150 s elapsed is negative.
                    if (expirationTimeSpan < TimeSpan.Zero)
                    {
                        _memoryCache.Remove(_taskId);
                        return delay;
                    }

                    // Adds a random 1 to 30 seconds from _rng, so requests held for the same
                    // window do not all resume at the same moment.
                    delay = expirationTimeSpan + TimeSpan.FromMilliseconds(_rng(1000, 30000));
                    Logger.Warning("Request limit exceeded for taskId {taskId}. Waiting specific time {delay}", _taskId,
                        (int)delay.TotalMilliseconds);
                }

                memory.Count++;
                // Storing through the indexer replaces the entry with one that lacks the 10-minute
                // expiration set on Add.
                _memoryCache[_taskId] = memory;
            }

            return delay;
        }

        private DateTimeOffset GetDateTimeOffsetUtcNow()
        {
            return DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// Holds the window start, set by the first request, and the number of requests counted in
        /// that window so far.
        /// </summary>
        private class CacheItemRequest
        {
            public DateTimeOffset Timestamp { get; set; }
            public int Count { get; set; }
        }
    }
}

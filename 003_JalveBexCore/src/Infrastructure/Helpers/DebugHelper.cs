/*
 * Logs a warning every three minutes while a watched call is still running. HangHelper.Start
 * launches a delay loop tied to a CancellationTokenSource, and Stop or DisposeAsync cancel it. If
 * the loop is waiting at that moment, it ends at once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Extensions;
using Serilog;

namespace JalveBex.Core.Infrastructure.Helpers
{
    internal static class DebugHelper
    {
        /// <summary>
        /// Stop and DisposeAsync do nothing before Start, because the token source is still null
        /// until then.
        /// </summary>
        internal class HangHelper : IAsyncDisposable
        {
            private readonly ILogger _logger;
            private readonly string _className;
            private readonly string _methodName;
            private readonly string _innerMethod;
            private CancellationTokenSource _cancellationTokenSource;
            private DateTime? _startTime;
            private readonly TimeSpan _maxTime = TimeSpan.FromMinutes(3);

            public HangHelper(ILogger logger, string className, string methodName, string innerMethod = null)
            {
                _logger = logger;
                _className = className;
                _methodName = methodName;
                _innerMethod = innerMethod;
            }

            /// <summary>
            /// Being async void, it returns to the caller at the first await, so its loop cannot be
            /// awaited. Example: a call stopped after 7 minutes gets warnings at about 3:00 and
            /// 6:00 elapsed, and one stopped within 3 minutes gets none.
            /// </summary>
            public async void Start()
            {
                _startTime = DateTime.Now;
                _cancellationTokenSource = new CancellationTokenSource();
                do
                {
                    try
                    {
                        // Cancelling makes Task.Delay throw, and the catch turns that into a loop
                        // exit.
                        await Task.Delay(_maxTime, _cancellationTokenSource?.Token ?? default);
                    }
                    catch
                    {
                        break;
                    }

                    if (_cancellationTokenSource?.IsCancellationRequested ?? true)
                    {
                        break;
                    }

                    var currentTime = DateTime.Now;
                    // Elapsed time counts from Start, so each warning reports the total time so
                    // far, not three minutes.
                    TimeSpan? spentTime = _startTime == null
                        ? null
                        : currentTime - _startTime.GetValueOrDefault();
                    _logger.WarningWithSource("hangs for {Time}",
                        _className, _innerMethod == null ? _methodName : $"{_methodName} -> {_innerMethod}",
                        spentTime);
                } while (_cancellationTokenSource?.IsCancellationRequested != true);
            }

            public void Stop()
            {
                _cancellationTokenSource?.Cancel();
                _startTime = null;
            }

            public ValueTask DisposeAsync()
            {
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource?.Dispose();

                return ValueTask.CompletedTask;
            }
        }
    }
}

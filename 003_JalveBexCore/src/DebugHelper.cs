/*
 * Logs a repeated warning while a monitored operation runs too long. HangHelper starts a
 * background wait loop that logs the elapsed time every three minutes, and the loop ends when Stop
 * or DisposeAsync cancels its token.
 */
using Serilog;
using Serilog.Events;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core
{
    internal static class DebugHelper
    {
        internal class HangHelper : IAsyncDisposable
        {
            private readonly ILogger _logger;
            private readonly string _className;
            private readonly string _methodName;
            private readonly string? _innerMethod;

            /// <summary>
            /// Interval between warnings: a call still running after 7 minutes logs at about 3 and
            /// again at about 6 minutes.
            /// </summary>
            private readonly TimeSpan _maxTime = TimeSpan.FromMinutes(3);
            private CancellationTokenSource? _cancellationTokenSource;
            private DateTime? _startTime;

            public HangHelper(ILogger logger, string className, string methodName,
                string? innerMethod = null)
            {
                _logger = logger;
                _className = className;
                _methodName = methodName;
                _innerMethod = innerMethod;
            }

            /// <summary>
            /// Async void, so the caller gets control back at the first await and cannot await the
            /// loop; each call creates a new token source.
            /// </summary>
            public async void Start()
            {
                _startTime = DateTime.Now;
                _cancellationTokenSource = new CancellationTokenSource();
                do
                {
                    TimeSpan? timeSpan=null;
                    // Cancelling during the wait makes Task.Delay throw, which ends the loop
                    // without logging.
                    try { await Task.Delay(_maxTime, _cancellationTokenSource?.Token ?? CancellationToken.None); }
                    catch { break; }

                    // Also stops when the token source is null, because the comparison with false
                    // is then true.
                    if (_cancellationTokenSource?.IsCancellationRequested != false)
                    {
                        break;
                    }

                    timeSpan = DateTime.Now - _startTime;
                    // When an inner method is given, it is appended as "method -> inner" to show
                    // where the wait happens.
                    _logger.WarningWithSource("hangs for {Time}", _className,
                        _innerMethod == null ? _methodName : $"{_methodName} -> {_innerMethod}", timeSpan);
                }
                while(_cancellationTokenSource?.IsCancellationRequested != true);
            }

            public void Stop()
            {
                _cancellationTokenSource?.Cancel();
                _startTime = null;
            }

            /// <summary>
            /// Cancels before disposing so that a pending wait in Start ends; there is no async
            /// work, so a completed task is returned.
            /// </summary>
            public ValueTask DisposeAsync()
            {
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource?.Dispose();

                return ValueTask.CompletedTask;
            }
        }
    }
}

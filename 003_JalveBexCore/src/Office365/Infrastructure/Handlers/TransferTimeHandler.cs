/*
 * Measures time during which at least one transfer is running. Start and Stop adjust a shared
 * counter under a lock; the stopwatch starts when idle and pauses when the count returns to zero.
 * It is never reset, so Elapsed adds up separate busy periods.
 */
using System.Diagnostics;

namespace JalveBex.Core.Office365.Infrastructure.Handlers;

public class TransferTimeHandler
{
    private readonly object _lockObject = new();
    private readonly Stopwatch _stopwatch = new();
    private int _taskCounter = 0;

    public TimeSpan Elapsed => _stopwatch.Elapsed;

    /// <summary>
    /// Starts the transfer time clock.
    /// </summary>
    public void Start()
    {
        lock (_lockObject)
        {
            _taskCounter++;

            if (!_stopwatch.IsRunning)
            {
                _stopwatch.Start();
            }            
        }
    }
    
    /// <summary>
    /// Stops the transfer time clock.
    /// </summary>
    public void Stop()
    {
        lock (_lockObject)
        {
            _taskCounter--;

            // For example, Start at 0s and 2s with Stop at 5s and 9s adds 9s.
            if (_taskCounter == 0)
            {
                _stopwatch.Stop();
            }
            else if (_taskCounter < 0)
            {
                throw new InvalidOperationException("Task counter can't be smaller than 0");
            }            
        }
    }
}

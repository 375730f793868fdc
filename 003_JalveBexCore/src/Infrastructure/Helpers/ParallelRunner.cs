/*
 * Runs asynchronous work under a cap on how many pieces run at once. Work enters a shared queue
 * keyed by Guid. A loop started in the constructor dequeues it only while the runner is
 * unthrottled and below its current limit, runs it on the thread pool and stores the result by
 * Guid. OnThrottling pauses dispatch for a delay and then halves the limit, and a 30-second timer
 * grows the limit back toward chunkSize after a quiet period. Callers either await
 * RunParallelAsync or pair TaskInQueue with TasksFinishedEnumeration and ErrorsEnumeration.
 */
using System.Collections.Concurrent;
using Serilog;

namespace JalveBex.Core.Infrastructure.Helpers;

public class ParallelRunner<T, TResult> : IDisposable
{
    private readonly ConcurrentQueue<(Guid, Func<Task<TResult>>)> _toProcessQueue = new();
    private readonly ConcurrentDictionary<Guid, TResult> _processedDictionary = new();

    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cancelWorker = new(); 
    private readonly Timer _statisticTimer;
    private readonly Task _workerTask;
    
    private Timer? _throttlingEndTimer;
    
    /// <summary>
    /// This is the upper bound for scaling. The constructor replaces the initializer with
    /// chunkSize, which also sets the starting limit.
    /// </summary>
    private readonly int _maxRunningCount = 25;
    private readonly TimeSpan _defaultDelay = TimeSpan.FromMilliseconds(10);
    
    private volatile bool _isThrottled;
    /// <summary>
    /// Set at each throttling start and cleared by each scaling tick outside a throttle, so growth
    /// waits for one full quiet 30-second period.
    /// </summary>
    private volatile bool _wereThrottled;
    
    private volatile int _runningCount;
    private volatile int _runningCountLimit;
    
    private readonly object _lock = new();
    
    private readonly Timer _scalingTimer;
    
    private readonly List<(T Item, Task<TResult> Task)> _queued = new();
    private readonly List<(T FailedItem, Exception Exception)> _errors = new();
    private int _reportedErrors;

    public ParallelRunner(ILogger logger, int chunkSize)
    {
        _logger = logger;
        _maxRunningCount = chunkSize;
        _runningCountLimit = chunkSize;
        
        _statisticTimer = new Timer(_ =>
        {
        }, null, 1000, 1000);

        _workerTask = Task.Run(WorkerTask);

        var previousAllScalingToLimitStateTimeout = TimeSpan.FromSeconds(30);

        _scalingTimer = new Timer(OnScaling, null, previousAllScalingToLimitStateTimeout, previousAllScalingToLimitStateTimeout);
    }
    
    public void Dispose()
    {
        _statisticTimer.Dispose();
        _throttlingEndTimer?.Dispose();
        _scalingTimer.Dispose();
        
        _cancelWorker.Cancel();
        _workerTask.Wait(); // if we don't do this, we will have null reference exceptions
        _workerTask.Dispose();

        _cancelWorker.Dispose();
        
        _toProcessQueue.Clear();
        _processedDictionary.Clear();
    }
    
    /// <summary>
    /// Checked before enqueueing in RunParallelAsync, and both before and after dequeuing in the
    /// worker loop.
    /// </summary>
    private bool ShouldProcess => !_isThrottled && _runningCount < _runningCountLimit;

    public void OnThrottling(TimeSpan delay)
    {
        lock (_lock)
        {
            // A second signal during an active throttle is ignored, so the first delay decides
            // when dispatch resumes.
            if(_isThrottled) return;
            _isThrottled = true;
            _wereThrottled = true;
            
            _logger.Warning("{Name} throttling start for: {Delay}", nameof(ParallelRunner<T, TResult>), delay);
        
            _throttlingEndTimer?.Dispose();
            // An infinite period (-1 ms) makes this a one-shot timer that calls OnThrottlingEnd
            // once, after the delay.
            _throttlingEndTimer = new Timer(OnThrottlingEnd, null, delay, TimeSpan.FromMilliseconds(-1));
        }
    }
    
    private void OnThrottlingEnd(object? state)
    {
        lock (_lock)
        {
            _throttlingEndTimer?.Dispose();
        
            // Halves with a floor of one: 25 becomes 12, then 6, 3 and 1, and stays at 1.
            _runningCountLimit /= 2;
            if(_runningCountLimit <= 0) _runningCountLimit = 1;
        
            _logger.Warning("{Name} throttling end. Change concurrent to: {Count}", nameof(ParallelRunner<T, TResult>), _runningCountLimit);
        
            _isThrottled = false;
        }
    }
    
    private void OnScaling(object? state)
    {
        lock (_lock)
        {
            // A tick during a throttle returns here and leaves _wereThrottled set, so the next
            // tick skips growth as well.
            if(_isThrottled) return;
            
            if (!_wereThrottled && _runningCountLimit < _maxRunningCount)
            {
                // Grows by half the current limit, at least by one, and is capped at
                // _maxRunningCount. Starting from 12, successive ticks give 18 and then 27, which
                // is capped to 25.
                var toScale = _runningCountLimit / 2;
                if(toScale == 0) toScale = 1;
                _runningCountLimit += toScale;
                
                if(_runningCountLimit > _maxRunningCount) _runningCountLimit = _maxRunningCount;
                _logger.Warning("{Name} scalling. Change concurrent to: {Count}", nameof(ParallelRunner<T, TResult>), _runningCountLimit);
            }

            _wereThrottled = false;
        }
    }
    
    public async Task<List<TResult>> RunParallelAsync(IList<T> source, Func<T, Func<Task<TResult>>> func)
    {
        // Create worker tasks
        var workerTasks = new List<Task<TResult>>();
        foreach (var item in source)
        {
            // Each item gets its own pool task immediately. That task waits for capacity, enqueues
            // its work under a fresh Guid and polls every 10 ms for the stored result.
            // Task.WhenAll returns the results in source order, not in completion order.
            workerTasks.Add(Task.Run(async () =>
            {
                while(!ShouldProcess) await Task.Delay(_defaultDelay);
                
                // Add work to queue
                var taskId = Guid.NewGuid();
                _toProcessQueue.Enqueue((taskId, func(item)));
                
                return await GetCompletedTaskAsync(taskId);
            }));
        }
        
        return (await Task.WhenAll(workerTasks)).ToList();
    }

    /// <summary>
    /// Queues the item's work, run as the runner's limit allows; its result comes from
    /// <see cref="TasksFinishedEnumeration"/>.
    /// </summary>
    public void TaskInQueue(T item, Func<T, Task<TResult>> func)
    {
        // RunContinuationsAsynchronously stops continuations on the completion task from running
        // inline inside the worker's SetResult call.
        var completion = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The wrapper never throws. A failure is passed to the completion task instead, and
        // default is stored as the Guid's result.
        _toProcessQueue.Enqueue((Guid.NewGuid(), async () =>
        {
            try
            {
                var result = await func(item);
                completion.SetResult(result);
                return result;
            }
            catch (Exception exception)
            {
                completion.SetException(exception);
                return default!;
            }
        }));
        _queued.Add((item, completion.Task));
    }

    /// <summary>
    /// The work queued since the last call, once all of it has finished: the finished tasks of the
    /// items that succeeded, in the order queued; the failures are kept as <see cref="Errors"/>.
    /// </summary>
    public IEnumerable<Task<TResult>> TasksFinishedEnumeration()
    {
        // Because this is an iterator, the snapshot, the clearing and the wait happen only when
        // enumeration begins, not when the method is called.
        var queued = _queued.ToList();
        _queued.Clear();
        // The empty continuation absorbs faults, so Wait blocks until every queued task has ended
        // without throwing for the failed ones.
        Task.WhenAll(queued.Select(q => q.Task)).ContinueWith(_ => { }).Wait();
        foreach (var (item, task) in queued)
        {
            if (task.IsCompletedSuccessfully)
            {
                yield return task;
            }
            else
            {
                // Stores the first inner exception of the task's AggregateException, and falls
                // back to the aggregate itself.
                _errors.Add((item, task.Exception?.InnerException ?? task.Exception!));
            }
        }
    }

    /// <summary>
    /// The failures not given out by an earlier call.
    /// </summary>
    public IEnumerable<(T FailedItem, Exception Exception)> ErrorsEnumeration()
    {
        // With three errors already reported and five stored, the call returns the last two and
        // marks five as reported.
        var errors = _errors.Skip(_reportedErrors).ToList();
        _reportedErrors = _errors.Count;
        return errors;
    }

    public IReadOnlyList<(T FailedItem, Exception Exception)> Errors => _errors;

    private async Task<TResult> GetCompletedTaskAsync(Guid taskId)
    {
        TResult result;
        while(!_processedDictionary.TryGetValue(taskId, out result)) await Task.Delay(_defaultDelay);
        
        return result;
    }

    // Do work in parallel
    private async Task WorkerTask()
    {
        // The loop sees cancellation only between iterations, and work it has already started is
        // not awaited here.
        while (!_cancelWorker.IsCancellationRequested)
        {
            if (!ShouldProcess)
            {
                await Task.Delay(_defaultDelay);
                continue;
            }
            
            if (!_toProcessQueue.TryDequeue(out var objectToProcess))
            {
                await Task.Delay(_defaultDelay);
                continue;
            }

            _ = Task.Run(async () =>
            {
                // Capacity can fill between the dequeue and this check. In that case the item goes
                // to the back of the queue.
                if (!ShouldProcess)
                {
                    _toProcessQueue.Enqueue(objectToProcess);
                    return;
                }
                try
                {
                    lock(_lock) { _runningCount++; }

                    var result = await objectToProcess.Item2();
                    _processedDictionary.TryAdd(objectToProcess.Item1, result);
                }
                finally
                {
                    lock(_lock) { _runningCount--; }
                }
            });
        }
    }
}

/*
 * Gathers a task's progress and reports it to the cloud service, every minute from a timer and
 * once more on request at the end. Callers feed increments through SetProgress, which merges them
 * into the shared DiagnosticData under a lock; each send logs the counters, posts the snapshot
 * and, on success, zeroes the delta counter. Sends never overlap: a send triggered while another
 * runs is skipped and logged. A FailTaskException from the service marks the task failed and
 * cancels its token source, after which further sends return at once.
 */
using System.Timers;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;

using Timer = System.Timers.Timer;

namespace JalveBex.Core.Infrastructure.Diagnostics;

/// <inheritdoc cref="ITaskProgressSender"/>
public sealed class TaskProgressSender : ITaskProgressSender, IDisposable
{
    /// <summary>
    /// Held while merges and delta resets replace _data.
    /// </summary>
    private readonly object _progressDataLock = new();

    private DiagnosticData _data;

    private readonly ICloudRestService _cloudRestService;
    private readonly ErrorHandler _errorHandler;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly Timer _timer;
    private readonly string _taskId;
    private readonly TaskState _taskState;

    internal TaskProgressSender(
        ILogger logger,
        ICloudRestService cloudRestService,
        ErrorHandler errorHandler,
        string taskId,
        string featureId,
        TaskState taskState,
        CancellationTokenSource cancellationTokenSource)
    {
        Logger = logger;
        _cloudRestService = cloudRestService;
        _errorHandler = errorHandler;
        _cancellationTokenSource = cancellationTokenSource;
        _taskId = taskId;
        _taskState = taskState;

        Data = new DiagnosticData(taskId, featureId, cancellationTokenSource);

        // Ticks every 60,000 ms; the async lambda is fire-and-forget, so overlapping ticks are
        // left to HandleOverlappingAsync.
        _timer = new Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
        _timer.Elapsed += async (_, _) => await LogAndSendProgressAsync(false);
        _timer.Start();
    }

    private ILogger Logger { get; }

    public DiagnosticData Data
    {
        get => _data;
        set => _data = value;
    }

    public void SetProgress(DiagnosticData data)
    {
        lock (_progressDataLock)
        {
            _data = _data.MergeWith(data);
        }
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
    }

    /// <summary>
    /// Merges the final increment, then sends with isLast true; if a timer send is running at that
    /// moment, this send is skipped like any other overlap.
    /// </summary>
    public async Task SendLastProgressAsync(DiagnosticData data)
    {
        SetProgress(data);

        await LogAndSendProgressAsync(true);
    }

    private async Task LogAndSendProgressAsync(bool isLast)
    {
        if (_cancellationTokenSource.IsCancellationRequested)
        {
            await Task.Yield(); // for undertermined amount work, must always return and awai some task
            return;
        }

        await HandleOverlappingAsync(async () =>
        {
            try
            {
                Logger.Information(
                    "Task progress: {@Progress}",
                    new
                    {
                        _data.TotalCounter.DirectoryCount,
                        _data.Counter.SuccessfulDirectories,
                        _data.Counter.SkippedDirectories,
                        _data.TotalCounter.ObjectCount,
                        _data.Counter.SuccessfulObjects,
                        _data.Counter.SkippedObjects
                    });

                var response = await _cloudRestService.SendTaskProgressAsync(Data, isLast, _cancellationTokenSource.Token);

                lock (_progressDataLock)
                {
                    // The delta is cleared only after the server accepted it, so a failed send
                    // carries the same delta forward into the next one.
                    if (response.IsSuccess && !Data.DeltaCounter.IsZero)
                    {
                        // logic should match server side
                        _data = _data.ResetDeltaCounter();
                    }
                }
            }
            catch (FailTaskException e)
            {
                Logger.ErrorWithSource("Task is cancelled", nameof(TaskProgressSender), nameof(LogAndSendProgressAsync));
                _errorHandler.SetError(_taskId, e);
                _taskState.StateType = TaskStateType.Failed;
                // Cancelling makes every later call return at the top of this method.
                _cancellationTokenSource.Cancel();
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(
                    e,
                    "Error while logging and sending task progress",
                    nameof(TaskProgressSender),
                    nameof(LogAndSendProgressAsync));
            }
        });
    }

    private readonly object _sendingProgressLock = new();


    private bool _sendingProgressRunning;

    private int _sendingProgressOverlapCount;

    /// <summary>
    /// Runs func unless another run is in progress; the flag is cleared in finally so a thrown
    /// exception cannot block later sends. The overlap count resets when a run starts, so it
    /// numbers consecutive skips: three ticks skipped in a row log #1, #2 and #3.
    /// </summary>
    private async Task HandleOverlappingAsync(Func<Task> func)
    {
        lock (_sendingProgressLock)
        {
            if (_sendingProgressRunning)
            {
                _sendingProgressOverlapCount++;
                Logger.ErrorWithSource(
                    "Sending progress is overlapped #{Count}",
                    nameof(TaskProgressSender),
                    nameof(LogAndSendProgressAsync),
                    _sendingProgressOverlapCount);
                return;
            }

            _sendingProgressRunning = true;
            _sendingProgressOverlapCount = 0;
        }

        try
        {
            await func();
        }
        finally
        {
            lock (_sendingProgressLock)
            {
                _sendingProgressRunning = false;
            }
        }
    }

    /// <summary>
    /// Has the constructor's parameter list, so code holding this delegate can build senders
    /// without calling the internal constructor.
    /// </summary>
    public delegate ITaskProgressSender Factory(
        ILogger logger,
        ICloudRestService cloudRestService,
        ErrorHandler errorHandler,
        string taskId,
        string featureId,
        TaskState taskState,
        CancellationTokenSource cancellationTokenSource);
}

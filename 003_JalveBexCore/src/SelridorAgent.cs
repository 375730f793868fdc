/*
 * Polls a remote service for tasks and runs them concurrently while a heartbeat runs alongside.
 * Run starts the heartbeat and then drives RunTaskLoop, which fetches one task per pass and posts
 * it to a dataflow block whose workers build per-task synchronization and REST services and
 * delegate the work. A shared list of task ids, guarded by locking the list itself, throttles
 * fetching. It also lets the loop find tasks the server lists as running that this agent is not
 * processing, and those are reported back as failed.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Enums;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Selridor.TaskDetails;
using JalveBex.Core.Services;
using Serilog;
using System.Threading.Tasks.Dataflow;
using SelridorErrorCodes = JalveBex.Core.Selridor.Enum.SelridorErrorCodes;

namespace JalveBex.Core;
public class SelridorAgent
{
    private readonly Configuration _configuration;
    private readonly HeartbeatService _heartbeatService;
    private readonly SelridorRestService.Factory _restServiceFactory;
    private readonly SynchronizationService.Factory _synchronizationServiceFactory;
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Ids of tasks posted to the worker block and not yet finished; the loop adds an id before
    /// posting and the worker removes it in its finally block, so the count caps in-flight work.
    /// </summary>
    private readonly List<string> _processingTasks; // Track currently processing tasks

    public SelridorAgent(
        ILogger logger,
        Configuration configuration,
        SynchronizationService.Factory synchronizationServiceFactory,
        SelridorRestService.Factory restServiceFactory,
        HeartbeatService heartbeatService)
    {
        Logger = logger;
        _configuration = configuration;
        _synchronizationServiceFactory = synchronizationServiceFactory;
        _restServiceFactory = restServiceFactory;
        _heartbeatService = heartbeatService;
        _processingTasks = new List<string>();
    }

    private ILogger Logger { get; }

    public async Task Run(CancellationTokenSource cancellationTokenSource = null)
    {
        // A caller-supplied source lets the agent be stopped from outside; otherwise only the
        // incompatible-version path below cancels it.
        _cancellationTokenSource = cancellationTokenSource ?? new CancellationTokenSource();

        try
        {
            Logger.Information("Agent is starting up");
            if (_configuration.ChaosHandlerTest != null)
            {
                Logger.Debug("ChaosHandler is active {Status}", _configuration.ChaosHandlerTest.BringChaos);
            }
            _heartbeatService.Start();
            await RunTaskLoop(_cancellationTokenSource.Token);
        }
        catch (Exception exception)
        {
            Logger.Error(exception, "JalveBex failure");
        }
        finally
        {
            // Runs whether the loop ended normally or threw, so the heartbeat is stopped whenever
            // Run finishes.
            _heartbeatService.Stop();
        }
    }

    private async Task RunTaskLoop(CancellationToken cancellationToken)
    {
        // Capacity and parallelism both equal JobConcurrencySize, so SendAsync waits when that
        // many tasks are queued or running; CancellationToken.None keeps the block finishing its
        // work after the agent token is cancelled, so the shutdown at the end can drain it.
        var taskProcessingBlock = new ActionBlock<(ITaskDetails Task, ILogger Logger)>(
            async request =>
            {
                var (task, taskLogger) = request;
                try
                {
                    var syncService = _synchronizationServiceFactory(task.Guid, task.FeatureId);
                    var restService = _restServiceFactory(task.Guid, task.FeatureId);
                    
                    await syncService.DelegateTaskAsync(task, restService);
                }
                catch (Exception ex)
                {
                    taskLogger.Error(ex, "The JalveBex has thrown an exception during task execution");
                }
                finally
                {
                    // Freeing the id even after a failed task reopens a slot for the fetch loop.
                    lock (_processingTasks)
                    {
                        _processingTasks.RemoveAll(x => x.Equals(request.Task.Guid));
                    }
                }
            },
            new ExecutionDataflowBlockOptions
            {
                BoundedCapacity = _configuration.JobConcurrencySize,
                MaxDegreeOfParallelism = _configuration.JobConcurrencySize,
                CancellationToken = CancellationToken.None
            });

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Wait if processing tasks are full
                bool bufferFull;
                lock (_processingTasks)
                {
                    // With JobConcurrencySize 2 and ids A and B tracked, this is true and the loop
                    // sleeps 30 seconds before checking again.
                    bufferFull = _processingTasks.Count >= _configuration.JobConcurrencySize;
                }
                if (bufferFull)
                {
                    Logger.Debug("Task buffer is full, waiting...");
                    await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken); // Wait for a bit
                    continue;
                }
                Logger.Information("Synchronization");
                List<string> tasksBeforeRequest;
                lock (_processingTasks)
                {
                    // Snapshot taken before the request, so the running-task list the server
                    // returns can be compared against what was tracked before this fetch.
                    tasksBeforeRequest = new List<string>(_processingTasks);
                }
                using var restService = _restServiceFactory(null);
                var (taskDetails, runningTasksFromServer, lastErrorCode) = await restService.GetNextTaskAsync(_configuration.Credentials.Guid);
                
                // After the cancel, the loop condition sees the cancelled token and ends the loop,
                // which then drains the worker block.
                if (lastErrorCode == SelridorErrorCodes.IncompatibleAgentVersion)
                {
                    Logger.Warning("Incompatible Agent version");
                    // Stopping all background jobs
                    _cancellationTokenSource?.Cancel();

                    continue;
                }

                // Any error code, or no task, takes this path; if cancellation is requested the
                // delay throws, the catch below logs it and the loop then exits.
                if (taskDetails == null || lastErrorCode != SelridorErrorCodes.NoError)
                {
                    if (runningTasksFromServer != null)
                    {
                        EnsureRunningTasksConsistency(runningTasksFromServer.FindAll(x => !tasksBeforeRequest.Contains(x)));
                    }

                    // Wait before retrying, in case of an error or no tasks available
                    await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                    continue;
                }
                
                var taskLogger = Logger.ForContext("TaskId", taskDetails.Guid);

                // track tasks on client side
                lock (_processingTasks)
                {
                    // Added before the consistency check below so the task just handed out, which
                    // the server may already list as running, is not reported. Example: snapshot
                    // {A}, server lists {A, B, C}, new task B: the filter yields {B, C}, and since
                    // B is now tracked only C is reported.
                    _processingTasks.Add(taskDetails.Guid);
                }

                if (runningTasksFromServer != null)
                {
                    EnsureRunningTasksConsistency(runningTasksFromServer.FindAll(x => !tasksBeforeRequest.Contains(x)));
                }

                // Waits while the worker block is at capacity; the id is already tracked, so it
                // counts toward the buffer check during the wait.
                await taskProcessingBlock.SendAsync((taskDetails, taskLogger), cancellationToken);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An error occurred during task retrieval or processing");
            }
        }
        // Complete stops new input, and awaiting Completion waits for every queued and running
        // task to finish before RunTaskLoop returns.
        taskProcessingBlock.Complete();
        await taskProcessingBlock.Completion;
        return;
    }
        
    /// <summary>
    /// Reports each given id that is not in the tracked list as FAILED with
    /// ServerInconsistentRunningTasks and count 1; the lock covers only the filtering, so the REST
    /// calls run outside it.
    /// </summary>
    private void EnsureRunningTasksConsistency(List<string> runningTasksFromServer)
    {
        List<string> diffRunningTasksFromServer;

        lock (_processingTasks)
        {
            // Running on the server, but not processed locally
            diffRunningTasksFromServer = runningTasksFromServer.FindAll(x => !_processingTasks.Contains(x));
        }

        foreach (var taskId in diffRunningTasksFromServer)
        {
            // Send task state: ServerInconsistentRunningTasks
            var selridorRestService = _restServiceFactory(taskId);
            var taskState = new TaskState
            {
                ErrorCodes = new List<ErrorCodeCount>
                {
                    new()
                    {
                        Code = ErrorCode.ServerInconsistentRunningTasks,
                        Count = 1
                    }
                },
                StateType = TaskStateType.FAILED
            };
            // The agent-wide token is passed, so cancelling the agent also cancels these reports.
            selridorRestService.SendTaskStateAsync(taskId, taskState, _cancellationTokenSource.Token);
        }
    }
}

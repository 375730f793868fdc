/*
 * Runs a polling loop that fetches tasks from a cloud service and runs up to a configured number
 * of them at once. Run starts the heartbeat and staging-space monitor, waits on the loop, and
 * stops both services in its finally block whether the loop ends normally or throws. RunTaskLoop
 * posts each fetched task into a bounded ActionBlock and records it in the shared _processingTasks
 * list. HandleTaskAction removes the task from that list when it finishes.
 * EnsureRunningTasksConsistency compares that list with the server's running-task ids. Every
 * access to the list locks on the list itself, because the loop and several handlers touch it
 * concurrently.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Akka.Actor;
using Akka.Streams;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Enums;
using JalveBex.Core.Infrastructure.FeatureToggles;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Services;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Services.Api;
using Serilog;
using System;
using System.Threading.Tasks.Dataflow;
using JalveBex.Core.Services.StagingMonitor;
using JalveBex.Core.Tasks;
using TaskStateType = JalveBex.Core.Cloud.Models.TaskStateType;

namespace JalveBex.Core
{
    public class Agent
    {
        private ILogger Logger { get; }

        private readonly Configuration _configuration;
        private readonly HeartbeatService _heartbeatService;
        private readonly CloudRestService.Factory _restServiceFactory;
        private readonly SynchronizationService.Factory _synchronizationServiceFactory;
        private CancellationTokenSource _cancellationTokenSource;
        private readonly CloudService.Factory _cloudServiceFactory;
        private readonly ErrorHandler.Factory _errorHandlerFactory;
        private readonly TaskProgressSender.Factory _taskProgressSenderFactory;
        private readonly IStagingSpaceMonitorService _stagingSpaceMonitorService;
        private readonly IFeatureToggleManager _featureToggleManager;
        /// <summary>
        /// Tasks that have been posted to the action block and whose handler has not yet finished.
        /// Its count is checked before each poll, so it limits how many tasks are fetched.
        /// </summary>
        private readonly List<ICloudTask> _processingTasks;

        public Agent(
            ILogger logger,
            Configuration configuration,
            SynchronizationService.Factory synchronizationServiceFactory,
            CloudRestService.Factory restServiceFactory,
            CloudService.Factory cloudServiceFactory,
            ErrorHandler.Factory errorHandlerFactory,
            TaskProgressSender.Factory taskProgressSenderFactory,
            HeartbeatService heartbeatService,
            IStagingSpaceMonitorService stagingSpaceMonitorService,
            IFeatureToggleManager featureToggleManager
        )
        {
            Logger = logger;
            _configuration = configuration;
            _synchronizationServiceFactory = synchronizationServiceFactory;
            _restServiceFactory = restServiceFactory;
            _taskProgressSenderFactory = taskProgressSenderFactory;
            _heartbeatService = heartbeatService;
            _stagingSpaceMonitorService = stagingSpaceMonitorService;
            _cloudServiceFactory = cloudServiceFactory;
            _errorHandlerFactory = errorHandlerFactory;
            _featureToggleManager = featureToggleManager;
            _processingTasks = new List<ICloudTask>();
        }

        public async Task Run(CancellationTokenSource cancellationTokenSource = null)
        {
            // Kept in a field so the loop can cancel itself on a version mismatch and so
            // consistency reports can use its token. When no source is passed, the
            // incompatible-version branch is the only code here that cancels it.
            _cancellationTokenSource = cancellationTokenSource ?? new CancellationTokenSource();
            try
            {
                Logger.Information("Agent is starting up");
                if (_configuration.ChaosHandlerTest != null)
                {
                    Logger.Debug("ChaosHandler is active {Status}", _configuration.ChaosHandlerTest.BringChaos);
                }

                _heartbeatService.Start();
                _stagingSpaceMonitorService.Start();

                await RunTaskLoop(_cancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                // Exceptions that escape the loop are logged and swallowed, so Run completes
                // normally after the finally block stops the services.
                Logger.Error(e, "JalveBex failure");
            }
            finally
            {
                _heartbeatService.Stop();
                _stagingSpaceMonitorService.Stop();
            }
        }

        private async Task RunTaskLoop(CancellationToken cancellationToken)
        {
            // One cloud service instance is used for every poll in this loop.
            var cloudService = _cloudServiceFactory(null, null);

            // Capacity and parallelism are both JobConcurrencySize. With a value of 3, at most
            // three handlers run at once, and SendAsync waits while the block is full.
            var actionBlock = new ActionBlock<(ICloudTask, ILogger)>(HandleTaskAction, new ExecutionDataflowBlockOptions()
                {
                    BoundedCapacity = _configuration.JobConcurrencySize,
                    MaxDegreeOfParallelism = _configuration.JobConcurrencySize,
                    CancellationToken = cancellationToken
                }
            );

            while (cancellationToken.IsCancellationRequested == false)
            {
                try
                {
                    var isTasksBufferFull = false;

                    lock (_processingTasks)
                    {
                        // For example, with JobConcurrencySize 3 and three unfinished tasks in the
                        // list, the loop sleeps 30 seconds instead of polling.
                        isTasksBufferFull = _processingTasks.Count >= _configuration.JobConcurrencySize;
                    }

                    if (isTasksBufferFull)
                    {
                        Logger.Debug("Task buffer is full, waiting...");
                        await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                        continue;
                    }

                    Logger.Information("Synchronization");

                    var (cloudTask, runningTasksFromServer, cloudErrorCode, featureToggles) =
                        await cloudService.GetNextTaskAsync(_configuration.Credentials.Guid, cancellationToken);

                    // Cancelling the shared source makes the while condition false, so continue
                    // ends the loop.
                    if (cloudErrorCode == CloudErrorCodes.IncompatibleAgentVersion)
                    {
                        Logger.Warning("Incompatible Agent version");
                        _cancellationTokenSource?.Cancel();
                        continue;
                    }

                    // A missing task or any error code means nothing is dispatched. Reconciliation
                    // still runs when the server sent its running ids, then the loop backs off for
                    // 30 seconds.
                    if (cloudTask == null || cloudErrorCode != CloudErrorCodes.NoError)
                    {
                        if (runningTasksFromServer != null)
                        {
                            EnsureRunningTasksConsistency(runningTasksFromServer);
                        }

                        await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                        continue;
                    }

                    // Feature toggles are replaced as a whole on each successful fetch. Null
                    // toggles become an empty dictionary.
                    _featureToggleManager.FeatureToggles =
                        featureToggles?.ToFeatureToggles(Logger) ?? new Dictionary<string, bool>();

                    // Each task gets a logger that carries its TaskId, so the handler's entries
                    // can be traced to that task.
                    var taskLogger = Logger.ForContext("TaskId", cloudTask.Guid);
                    await actionBlock.SendAsync((cloudTask, taskLogger), cancellationToken);

                    // The task is added only after SendAsync has accepted it. The handler's
                    // finally block removes it again.
                    lock (_processingTasks)
                    {
                        _processingTasks.Add(cloudTask);
                    }

                    if (runningTasksFromServer != null)
                    {
                        EnsureRunningTasksConsistency(runningTasksFromServer);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, "An error occurred during task retrieval or processing");
                    await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                }
            }

            actionBlock.Complete();
            await actionBlock.Completion;
        }

        /// <summary>
        /// Runs inside the action block, one call per task, possibly on several threads at once.
        /// </summary>
        private async Task HandleTaskAction((ICloudTask, ILogger) request)
        {
            var (cloudTask, taskLogger) = request;

            try
            {
                // The cancellation source, progress sender and actor system belong to this single
                // task. They are disposed in reverse order when the method exits.
                using var cancellationTokenSource = new CancellationTokenSource();
                var cloudRestService = _restServiceFactory(cloudTask.Guid, cloudTask.FeatureId);
                
                var errorHandler = _errorHandlerFactory();

                using var taskProgressSender = _taskProgressSenderFactory(taskLogger, cloudRestService, errorHandler,
                    cloudTask.Guid, cloudTask.FeatureId, cloudTask.State, cancellationTokenSource);

                // The actor system is named after the task Guid, and its materializer is passed to
                // the synchronization service.
                using var actorSystem = ActorSystem.Create(cloudTask.Guid);
                var synchronizationService = _synchronizationServiceFactory(
                    cloudTask.Guid,
                    cloudTask.FeatureId,
                    errorHandler,
                    taskProgressSender,
                    actorSystem.Materializer()
                );

                // The staging monitor is updated before the task runs. A failure there is only
                // logged and does not stop the task.
                UpdateStagingMonitorConfig(cloudTask);
                
                await synchronizationService.DelegateTaskAsync(cloudTask, cloudRestService);
            }
            catch (Exception e)
            {
                // The exception is not rethrown, because an exception from the delegate would
                // fault the ActionBlock and stop it from processing further tasks.
                taskLogger.Error(e, "The JalveBex has thrown an exception during task execution");
            }
            finally
            {
                lock (_processingTasks)
                {
                    // Removes every entry with this Guid, so duplicates are also cleared.
                    _processingTasks.RemoveAll(runningTask => runningTask.Guid == request.Item1.Guid);
                }
            }
        }

        /// <summary>
        /// Example: the server lists [A, B] and the agent holds [B, C]. A is reported to the server
        /// as an error, and C's own cancellation source is cancelled. Both lists are taken as
        /// snapshots under the lock, and the remote calls and cancellations happen outside it.
        /// </summary>
        private void EnsureRunningTasksConsistency(List<string> runningTasksFromServer)
        {
            List<string> tasksToCancelOnAgent;
            List<ICloudTask> tasksToCompleteOnServer;

            lock (_processingTasks)
            {
                tasksToCancelOnAgent =
                    runningTasksFromServer.FindAll(serverTask => _processingTasks.All(cloudTask => cloudTask.Guid != serverTask));

                tasksToCompleteOnServer =
                    _processingTasks.FindAll(x => !runningTasksFromServer.Contains(x.Guid));
            }

            foreach (var cloudTaskToComplete in tasksToCancelOnAgent)
            {
                // A cloud service is created for each id that the server lists but the agent is
                // not running.
                var cloudService = _cloudServiceFactory.Invoke(cloudTaskToComplete, null);

                var taskState = new TaskState()
                {
                    StateType = TaskStateType.Error,
                    ErrorCodes = new List<ErrorCodeCount>()
                    {
                        new ErrorCodeCount()
                        {
                            // The error state carries ServerInconsistentRunningTasks with a count
                            // of 1.
                            Code = ErrorCode.ServerInconsistentRunningTasks,
                            Count = 1
                        }
                    }
                };

                // The send is started but not awaited, so this method returns before the reports
                // complete.
                cloudService.SendTaskStateAsync(cloudTaskToComplete, taskState, _cancellationTokenSource.Token);
            }

            foreach (var cloudTaskToCancel in tasksToCompleteOnServer)
            {
                // Only the task's own source is cancelled here. The task leaves _processingTasks
                // when its handler finishes.
                cloudTaskToCancel.CancellationSource.Cancel();
            }
        }

        private void UpdateStagingMonitorConfig(ICloudTask cloudTask)
        {
            // The property value is converted to text and parsed as an integer number of
            // megabytes. "500" gives 500. A missing key gives null, and a value like "5.5" also
            // fails to parse.
            var parsingResult = int.TryParse((string?)cloudTask.AdditionalProperties
                .GetValueOrDefault(AdditionalProperties.STAGING_MIN_FREE_SPACE)?.ToString(), out int minFreeSpaceMb);

            if (parsingResult == false)
            {
                Logger.Error("Failed to update staging monitor min free space");
                return;
            }
            
            var stagingPath = cloudTask.AdditionalProperties
                .GetValueOrDefault(AdditionalProperties.STAGING_PATH)?.ToString();
            
            // A null or empty path leaves the monitor's settings unchanged.
            if (string.IsNullOrEmpty(stagingPath))
            {
                Logger.Error("Failed to update staging monitor staging path");
                return;
            }
            
            // The monitor is updated only when both a valid size and a non-empty path are present.
            _stagingSpaceMonitorService.UpdateMinFreeSpace(stagingPath, minFreeSpaceMb);
        }
    }
}

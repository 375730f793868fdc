/*
 * Runs one cloud task end to end: it logs the task's context, sends it to the right handler for
 * its type, then settles and reports the final state to the server. DelegateTaskAsync is the entry
 * point. Import tasks go through DelegateImportTaskAsync, which streams users, groups, teams and
 * sites from a graph provider into the synchronization services. Every other supported type goes
 * to a resolved feature through DelegateExecutionTaskAsync. After a task has been logged, its
 * finally block always coerces the state to a terminal value, merges error counts from the shared
 * FeatureHelper error handler, sends the last progress, confirms the state with retries and
 * disposes the task.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Infrastructure;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Enums;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.FeatureToggles;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Features;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using static JalveBex.Core.Office365.Providers.MSGraphProvider;
using JalveBex.Core.Office365.Services.Api;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;
using System.Diagnostics;
using JalveBex.Core.Office365.Services;
using IServiceProvider = JalveBex.Core.Infrastructure.Feature.IServiceProvider;
using ServiceFeature = JalveBex.Core.Infrastructure.Feature.ServiceFeature;
using IApiService = JalveBex.Core.Services.Api.IApiService;

namespace JalveBex.Core.Services;

/// <summary>
/// Its dependencies come from the primary constructor. Features and service providers are resolved
/// per task through the resolve delegates, not held as fields.
/// </summary>
public class SynchronizationService(
    ILogger logger,
    CloudRestService.Factory restServiceFactory,
    IUsersSynchronizationService usersSynchronizationService,
    IGroupsSynchronizationService groupsSynchronizationService,
    ISitesSynchronizationService sitesSynchronizationService,
    CloudService.Factory cloudServiceFactory,
    ServiceProvider.Resolve resolveService,
    ServiceFeature.Resolve resolveFeature,
    MSGraphProvider.GraphFactory graphProviderFactory,
    FeatureHelper featureHelper,
    DTO.Configuration configuration,
    IFeatureToggleManager featureToggleManager)
{
    private readonly DTO.Configuration _configuration = configuration;
    private readonly IGroupsSynchronizationService _groupsSynchronizationService = groupsSynchronizationService;
    private readonly ServiceFeature.Resolve _resolveFeature = resolveFeature;
    private readonly ServiceProvider.Resolve _resolveService = resolveService;
    private readonly CloudRestService.Factory _restServiceFactory = restServiceFactory;
    private readonly ISitesSynchronizationService _sitesSynchronizationService = sitesSynchronizationService;
    private readonly IUsersSynchronizationService _usersSynchronizationService = usersSynchronizationService;
    private readonly MSGraphProvider.GraphFactory _graphProviderFactory = graphProviderFactory;
    private readonly FeatureHelper _featureHelper = featureHelper;
    private readonly CloudService.Factory _cloudServiceFactory = cloudServiceFactory;
    private readonly IFeatureToggleManager _featureToggleManager = featureToggleManager;

    private ILogger Logger { get; } = logger;

    /// <summary>
    /// Builds a throwaway REST service with both factory arguments null and asks it for the server
    /// version. Any exception, including cancellation, returns null, so LogTaskAsync logs an empty
    /// version instead of failing.
    /// </summary>
    private async Task<string?> GetServerVersionAsync(CancellationToken cancellationToken)
    {
        try
        {
            using IApiService apiService = _restServiceFactory(null, null);
            return await apiService.GetServerVersionAsync(cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reports the task's final state to the server. retryCount is the total number of send
    /// attempts, not extra retries. Failures are logged here and never reach DelegateTaskAsync. The
    /// closing log line is written whether or not the send succeeded.
    /// </summary>
    private async Task ConfirmTaskExecutionAsync(ICloudTask cloudTask, int retryCount)
    {
        try
        {
            int responseCode;
            // The cloud service is scoped to this task's Guid and FeatureId, which the state
            // update is sent under.
            ICloudService cloudService = _cloudServiceFactory(cloudTask.Guid, cloudTask.FeatureId);

            // For a user task with both names present, the feature is resolved only to log 100%
            // progress when the task failed. It is disposed right away by the await using.
            if (cloudTask.Type == TaskType.UserTask
                && !string.IsNullOrWhiteSpace(cloudTask.FeatureName)
                && !string.IsNullOrWhiteSpace(cloudTask.CloudSpConfiguration?.ServiceName))
            {
                IUserCloudTask? userCloudTask = cloudTask as IUserCloudTask;
                // A task marked UserTask that is not an IUserCloudTask throws here. The general
                // catch below logs it, and the state is then never sent.
                ArgumentNullException.ThrowIfNull(userCloudTask, nameof(userCloudTask));

                await using IFeature? userFeature = GetUserTaskFeature(userCloudTask);
                if (userFeature is not null)
                {
                    if (cloudTask.State.StateType is TaskStateType.Failure)
                    {
                        Logger.Information("Task Progress: {Progress}%", 100);
                    }
                }
            }

            // A Sent state means the server already has the result, so no confirmation is sent.
            if (cloudTask.State.StateType != TaskStateType.Sent)
            {
                responseCode = 0;
                bool firstRun = true;
                // The loop ends on response 0, on -7, or on any code from -17998 through -17001
                // (the bounds are exclusive). For example, -17500 stops the loop, while -18000 or
                // -5 sends again.
                do
                {
                    // The budget is checked before each attempt. With retryCount 5, the sends run
                    // at 5, 4, 3, 2 and 1, and the check at 0 throws. With a starting value of 0,
                    // nothing is sent and the task goes straight to Error.
                    if (retryCount <= 0)
                    {
                        // Marking Error and adding ServerSendTaskError happen before the throw, so
                        // the summary below shows them even though the general catch only logs.
                        cloudTask.State.StateType = TaskStateType.Error;
                        cloudTask.State.ErrorCodes.Add(new ErrorCodeCount
                        {
                            Code = ErrorCode.ServerSendTaskError,
                            Count = 1
                        });
                        throw new Exception("Can't send task confirmation");
                    }
                    if (!firstRun)
                    {
                        // The delay is applied only between attempts and does not observe the
                        // task's cancellation token.
                        await Task.Delay(_configuration.RetryTime);
                    }

                    responseCode = await cloudService.SendTaskStateAsync(
                        cloudTask.Guid,
                        cloudTask.State,
                        cloudTask.CancellationSource.Token);

                    retryCount--;
                    firstRun = false;
                }
                while (responseCode != 0 && responseCode is not (-7 or > -17999 and < -17000));
            }
        }
        catch (FailTaskException e)
        {
            // Only a FailTaskException forces the state to Error here. Other exceptions leave the
            // state as it was.
            Logger.ErrorWithSource(e, "throws an exception", nameof(SynchronizationService), nameof(ConfirmTaskExecutionAsync));
            cloudTask.State.StateType = TaskStateType.Error;
        }
        catch (Exception e)
        {
            Logger.Error(e, "{Name} error", nameof(ConfirmTaskExecutionAsync));
        }

        // Each error code is written as a four-digit code with its count, so code 12 seen 3 times
        // becomes "0012: 3", and entries are joined with ", ". With no codes, an Error state logs
        // "9999"; any other state logs an empty string.
        string taskSummary = cloudTask.State.ErrorCodes.Count > 0
            ? string.Join(", ", cloudTask.State.ErrorCodes.Select(s => $"{(int)s.Code:0000}: {s.Count}"))
            : cloudTask.State.StateType == TaskStateType.Error
                ? "9999"
                : "";

        Logger.Information(
            "Task {@AgentTaskGuid} finished. Status: {@AgentTaskStateStateType}, SUMMARY: {@AgentTaskStateMessage}, ErrorCodes: {@ErrorCodes}",
            cloudTask.Guid,
            cloudTask.State.StateType,
            GetSummary(cloudTask.State.TaskSummary),
            taskSummary);
    }

    /// <summary>
    /// Projects a TaskSummary onto an anonymous object so the structured log shows only these
    /// counters, leaving out members such as TotalProcessingTime. Any other ISummary, including
    /// null, is logged as it is.
    /// </summary>
    private object GetSummary(ISummary summary)
    {
        return summary switch
        {
            TaskSummary taskSummary =>
                // ReSharper disable once MergeIntoPattern
                new
                {
                    taskSummary.Size,
                    taskSummary.TotalObjects,
                    taskSummary.TotalSkippedObjects,
                    taskSummary.TotalDirectories,
                    taskSummary.TotalSkippedDirectories,
                    taskSummary.TotalSuccessfulObjects,
                    taskSummary.TotalFailedObjects,
                    taskSummary.TotalProcessedDirectories,
                    taskSummary.DeltaSize,
                    taskSummary.DeltaSuccessfulObjects
                },
            _ => summary
        };
    }

    /// <summary>
    /// Resolves the feature from the task's service name and feature name, gives it this service's
    /// logger, and runs it with the shared configuration, error handler, progress sender and actor
    /// materializer. A blank feature name or a missing service name throws before anything is
    /// resolved. The feature is disposed after ExecuteTaskAsync completes or throws.
    /// </summary>
    private async Task DelegateExecutionTaskAsync(
        ICloudTask cloudTask,
        IPublicCloudRestService restService,
        Akka.Streams.ActorMaterializer actorMaterializer)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudTask.FeatureName);

        await using IFeature feature = _resolveFeature(
            new ServiceName(cloudTask.CloudSpConfiguration?.ServiceName ?? throw new InvalidOperationException("Missing service name")),
            new FeatureName(cloudTask.FeatureName));

        if (feature is null)
        {
            throw new InvalidOperationException($"Unknown feature type for feature name '{cloudTask.FeatureName}'");
        }

        feature.Logger = Logger;
        await feature.ExecuteTaskAsync(
            cloudTask,
            restService,
            _configuration,
            _featureHelper.ErrorHandler,
            _featureHelper.TaskProgressSender,
            actorMaterializer);
    }

    /// <summary>
    /// Runs the enabled import stages in a fixed order: users, groups, teams, sites. The first
    /// stage whose JobResult is not Completed throws, so later stages are skipped and the state is
    /// not set to Success.
    /// </summary>
    private async Task DelegateImportTaskAsync(IImportCloudTask importCloudTask, ICloudRestService restService)
    {
        try
        {
            // A missing service name and an unresolved service both raise
            // InvalidOperationException, which the catch below records on the task state.
            await using IServiceProvider service = _resolveService(
                                                       new ServiceName(
                                                           importCloudTask.CloudSpConfiguration?.ServiceName ??
                                                           throw new InvalidOperationException(
                                                               "Missing service name")))
                                                   ?? throw new InvalidOperationException("Unknown service type");

            service.Logger = Logger;

            // One graph provider, built from the task's GraphConfig, is shared by every import
            // stage. A null GraphConfig fails the task before any stage runs.
            IMSGraphProvider msGraphProvider = _graphProviderFactory(Logger,
                importCloudTask.GraphConfig ??
                throw new ArgumentNullException(nameof(importCloudTask.GraphConfig)), _configuration);

            if (importCloudTask.ImportUsers)
            {
                JobResult usersResult = await DelegateImportUsersAsync(importCloudTask, restService, service, msGraphProvider);
                if (usersResult.Status is not JobStatus.Completed)
                {
                    throw new Exception("Could not import all cloud users");
                }
            }

            if (importCloudTask.ImportGroups)
            {
                JobResult groupsResult = await DelegateImportGroupsAsync(importCloudTask, restService, service, msGraphProvider);
                if (groupsResult.Status is not JobStatus.Completed)
                {
                    throw new Exception("Could not import all groups");
                }
            }

            if (importCloudTask.ImportTeams)
            {
                JobResult teamsResult = await DelegateImportTeamsAsync(importCloudTask, restService, service, msGraphProvider);
                if (teamsResult.Status is not JobStatus.Completed)
                {
                    throw new Exception("Could not import all teams");
                }
            }

            if (importCloudTask.ImportSites)
            {
                JobResult sitesResult = await DelegateImportSitesAsync(importCloudTask, restService, service, msGraphProvider);
                if (sitesResult.Status is not JobStatus.Completed)
                {
                    throw new Exception("Could not import all sites");
                }
            }

            importCloudTask.SetTaskState(TaskStateType.Success);
        }
        catch (Exception e)
        {
            // Exceptions the state handler marks as interrupting are rethrown to
            // DelegateTaskAsync. All others are logged and recorded on the state by HandleError.
            if (TaskStateHandler.ShouldInterruptTask(e))
            {
                throw;
            }

            Logger.ErrorWithSource(e, "throws an error", nameof(SynchronizationService), nameof(DelegateImportTaskAsync));
            TaskStateHandler.HandleError(e, importCloudTask.State);
        }
    }

    /// <summary>
    /// Each Delegate*Async helper casts the resolved provider to IOffice365Service. A provider that
    /// does not implement it throws InvalidCastException, which the import catch handles. Users are
    /// handed to the users synchronization service as an async sequence.
    /// </summary>
    private Task<JobResult> DelegateImportUsersAsync(IImportCloudTask cloudTask, ICloudRestService restService,
        IServiceProvider plugin, IMSGraphProvider msGraphProvider)
    {
        IAsyncEnumerable<UserRequest>? usersEnumerable =
            ((IOffice365Service)plugin).ImportUsersAsync(cloudTask, msGraphProvider);

        return _usersSynchronizationService.ImportCloudUsersAsync(cloudTask, restService, usersEnumerable);
    }

    /// <summary>
    /// Group import uses ImportGroupsAsync with the teams flag false, which keeps it apart from the
    /// Teams stage below.
    /// </summary>
    private async Task<JobResult> DelegateImportGroupsAsync(IImportCloudTask cloudTask, ICloudRestService restService,
        IServiceProvider plugin, IMSGraphProvider msGraphProvider)
    {
        IAsyncEnumerable<Office365GroupRequest> groupsEnumerable =
            ((IOffice365Service)plugin).ImportGroupsAsync(cloudTask, msGraphProvider, false);

        return await _groupsSynchronizationService.ImportCloudGroupsAsync(cloudTask, restService, groupsEnumerable);
    }

    /// <summary>
    /// Teams reuse the group import path, with the teams flag set to true both in the provider call
    /// and in the synchronization call.
    /// </summary>
    private async Task<JobResult> DelegateImportTeamsAsync(IImportCloudTask cloudTask, ICloudRestService restService,
        IServiceProvider plugin, IMSGraphProvider msGraphProvider)
    {
        IAsyncEnumerable<Office365GroupRequest> teamsEnumerable =
            ((IOffice365Service)plugin).ImportGroupsAsync(cloudTask, msGraphProvider, true);

        return await _groupsSynchronizationService.ImportCloudGroupsAsync(cloudTask, restService, teamsEnumerable,
            true);
    }

    /// <summary>
    /// Unlike the other stages, sites are awaited as one SharePointSiteResult, built with the
    /// shared error handler, before they are passed to the sites synchronization service.
    /// </summary>
    private async Task<JobResult> DelegateImportSitesAsync(IImportCloudTask cloudTask, ICloudRestService restService,
        IServiceProvider plugin, IMSGraphProvider msGraphProvider)
    {
        SharePointSiteResult<SharePointSiteRequest> sitesResult =
            await ((IOffice365Service)plugin)
                .ImportSitesAsync(cloudTask, msGraphProvider, _featureHelper.ErrorHandler);

        return await _sitesSynchronizationService.ImportCloudSitesAsync(cloudTask, restService, sitesResult);
    }

    /// <summary>
    /// A null task only logs a warning and returns. No progress or confirmation is sent, and
    /// nothing is disposed.
    /// </summary>
    public virtual async Task DelegateTaskAsync(ICloudTask cloudTask, ICloudRestService? restService)
    {
        if (cloudTask == null)
        {
            Logger.Warning("Agent task details is missing, skipping delegation");

            return;
        }

        await LogTaskAsync(cloudTask);

        // The stopwatch is started only for user tasks. For other types, TotalProcessingTime is
        // written as zero.
        Stopwatch totalProcessingTimeTaskStopwatch = new();

        try
        {
            // Before dispatch, the task is checked against the interface its Type requires. A
            // mismatch or an unsupported Type throws, and the catch below turns that into an Error
            // state.
            ICloudTask t = cloudTask.Type switch
            {
                TaskType.UserTask => cloudTask as IUserCloudTask ??
                                     throw new InvalidOperationException(
                                         $"Task '{cloudTask.GetType()}' is not '{typeof(IUserCloudTask)}'"),
                TaskType.ImportTask => cloudTask as IImportCloudTask ?? throw new InvalidCastException(
                    $"Task '{cloudTask.GetType()}' is not '{typeof(IImportCloudTask)}'"),
                TaskType.SharePointTask => cloudTask as ISharePointCloudTask ?? throw new InvalidCastException(
                    $"Task '{cloudTask.GetType()}' is not '{typeof(ISharePointCloudTask)}'"),
                TaskType.GroupTask => cloudTask as IGroupCloudTask ?? throw new InvalidCastException(
                    $"Task '{cloudTask.GetType()}' is not '{typeof(IGroupCloudTask)}'"),
                TaskType.TeamsTask => cloudTask as ITeamsCloudTask ?? throw new InvalidCastException(
                    $"Task '{cloudTask.GetType()}' is not '{typeof(ITeamsCloudTask)}'"),
                TaskType.VerificationTask => cloudTask as IDataVerificationCloudTask ?? throw new InvalidCastException(
                    $"Task '{cloudTask.GetType()}' is not '{typeof(IDataVerificationCloudTask)}'"),
                _ => throw new NotSupportedException($"Type '{cloudTask.Type}' is not supported")
            };

            switch (cloudTask.Type)
            {
                case TaskType.UserTask:

                    totalProcessingTimeTaskStopwatch.Start();
                    // The REST service is passed on with the null-forgiving operator. The feature
                    // receives it as an IPublicCloudRestService through the implicit conversion in
                    // the call.
                    await DelegateExecutionTaskAsync(t, restService!, _featureHelper.ActorMaterializer);
                    break;
                case TaskType.ImportTask:
                    await DelegateImportTaskAsync((IImportCloudTask)t, restService!);
                    break;
                case TaskType.SharePointTask:
                    await DelegateExecutionTaskAsync(t, restService!, _featureHelper.ActorMaterializer);
                    break;
                case TaskType.GroupTask:
                    await DelegateExecutionTaskAsync(t, restService!, _featureHelper.ActorMaterializer);
                    break;
                case TaskType.TeamsTask:
                    await DelegateExecutionTaskAsync(t, restService!, _featureHelper.ActorMaterializer);
                    break;
                case TaskType.VerificationTask:
                    await DelegateExecutionTaskAsync(t, restService!, _featureHelper.ActorMaterializer);
                    break;
                default:
                    cloudTask.SetTaskState(TaskStateType.Error);
                    throw new NotImplementedException($"Unknown task type: {cloudTask.Type}");
            }
        }
        catch (Exception e)
        {
            // HandleError records the details first. The state is then forced to Error whatever
            // HandleError set.
            Logger.FatalWithSource(e, "throws an exception", nameof(SynchronizationService), nameof(DelegateTaskAsync));
            TaskStateHandler.HandleError(e, cloudTask.State);
            cloudTask.State.StateType = TaskStateType.Error;
        }
        finally
        {
            if (cloudTask.State.TaskSummary is TaskSummary taskSummary)
            {
                // Reset after reading Elapsed leaves the stopwatch at zero for any later use.
                totalProcessingTimeTaskStopwatch.Stop();
                taskSummary.TotalProcessingTime = totalProcessingTimeTaskStopwatch.Elapsed;
                totalProcessingTimeTaskStopwatch.Reset();
            }

            // Sent, Success, Error and Failure are the only accepted final states. Anything else,
            // such as a state left mid-run, is logged and coerced to Error.
            if (cloudTask.State.StateType is not (TaskStateType.Success or TaskStateType.Sent
                or TaskStateType.Error or TaskStateType.Failure))
            {
                Logger.ErrorWithSource(
                    "Current task has been finished, but is marked as {TaskStateType}",
                    nameof(SynchronizationService),
                    nameof(DelegateTaskAsync),
                    cloudTask.State.StateType);
                cloudTask.SetTaskState(TaskStateType.Error);
            }

            // Return codes gathered by the shared error handler during execution are appended. A
            // Failure that has any error codes is then upgraded to Error.
            cloudTask.State.ErrorCodes.AddRange(_featureHelper.ErrorHandler.GetReturnCodeCounts());

            if (cloudTask.State.ErrorCodes.Any() && cloudTask.State.StateType == TaskStateType.Failure)
            {
                cloudTask.State.StateType = TaskStateType.Error;
            }

            // Final progress is pushed unless the state is already Sent, with the terminal state
            // type and no further progress details.
            if (cloudTask.State.StateType != TaskStateType.Sent)
            {
                await _featureHelper.TaskProgressSender.SendLastProgressAsync(new DiagnosticData(cloudTask.Guid,
                    cloudTask.FeatureId, cloudTask.CancellationSource, null, null, cloudTask.State.StateType));
            }

            // Confirmation gets five send attempts. After Dispose the task must not be used again,
            // so this must stay the last step.
            await ConfirmTaskExecutionAsync(cloudTask, retryCount: 5);

            cloudTask.Dispose();
        }
    }

    /// <summary>
    /// Throws ArgumentException when the feature name or service name is blank, even for non-user
    /// tasks, because the checks run before the type test. Returns null for non-user tasks or when
    /// no feature resolves. The caller owns disposal of the result.
    /// </summary>
    private IFeature? GetUserTaskFeature(ICloudTask cloudTask)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudTask.FeatureName);
        ArgumentException.ThrowIfNullOrWhiteSpace(
            cloudTask.CloudSpConfiguration?.ServiceName);

        if (cloudTask.Type != TaskType.UserTask)
        {
            return null;
        }

        IFeature? feature = _resolveFeature(new ServiceName(cloudTask.CloudSpConfiguration?.ServiceName),
            new FeatureName(cloudTask.FeatureName));

        if (feature != null)
        {
            feature.Logger = Logger;
        }

        return feature;
    }

    /// <summary>
    /// Writes the task's context to the log before dispatch. All exceptions are caught here, so a
    /// logging failure never stops the task.
    /// </summary>
    private async Task LogTaskAsync(ICloudTask task)
    {
        try
        {
            Logger.Information("Agent has been assigned to {@TaskType} task: {@Task}", task.Type.ToString(),
                task.Guid);
            // Waits for the server version using the task's cancellation token. A failed or
            // cancelled lookup logs a null version.
            Logger.Information("Server's version: {ServerVersion}",
                await GetServerVersionAsync(task.CancellationSource.Token));
            Logger.Information("Agent's version: {AgentVersion}", DeviceHelper.GetProductVersion());
            Logger.Information("Agent's name: {AgentName}", _configuration.Name);

            if (task.FeatureName != null)
            {
                Logger.Information("Feature's type: {FeatureType} / {FeatureName}", task.Type.ToString(),
                    task.FeatureName);
            }
            else
            {
                Logger.Information("Feature's type: {FeatureType}", task.Type.ToString());
            }

            // Only user, SharePoint, Teams and group tasks log an identifying name. Missing values
            // are logged as "unknown".
            switch (task.Type)
            {
                case TaskType.UserTask:
                    string? userLoginOrDefault = (task as IUserCloudTask)?.UserEmail;
                    Logger.Information("User's login: {UserLoginOrDefault}", userLoginOrDefault ?? "unknown");
                    break;
                case TaskType.SharePointTask:
                    string? siteName = (task as ISharePointCloudTask)?.Site?.Name;
                    Logger.Information("Site name: {SiteName}", siteName ?? "unknown");
                    break;
                case TaskType.TeamsTask:
                    string? teamName = (task as ITeamsCloudTask)?.TeamName;
                    Logger.Information("Team name: {SiteName}", teamName ?? "unknown");
                    break;
                case TaskType.GroupTask:
                    string? groupName = (task as IGroupCloudTask)?.GroupName;
                    Logger.Information("Group name: {SiteName}", groupName ?? "unknown");
                    break;
            }

            // A missing tenant id or client id throws into the catch below. That skips the
            // remaining lines, including the feature-toggle listing.
            Logger.Information("TenantId: {TenantId}",
                task.CloudSpConfiguration?.TenantId ?? throw new InvalidOperationException("Missing tenant id"));
            Logger.Information("ClientId: {ClientId}",
                task.CloudSpConfiguration?.ClientId ?? throw new InvalidOperationException("Missing client id"));

            // Every feature toggle known to the manager is logged with its current value.
            foreach (KeyValuePair<string, bool> featureToggle in _featureToggleManager.FeatureToggles)
            {
                Logger.Information("Feature toggle: {Name} = {Value}", featureToggle.Key, featureToggle.Value);
            }
        }
        catch (Exception e)
        {
            Logger.ErrorWithSource(e, "has thrown an exception", nameof(SynchronizationService), nameof(LogTaskAsync));
        }
    }

    /// <summary>
    /// Delegate signature for creating instances from per-task identifiers, an error handler, a
    /// progress sender and an actor materializer.
    /// </summary>
    public delegate SynchronizationService Factory(
        string taskId, string featureId, ErrorHandler errorHandler, ITaskProgressSender taskProgressSender,
        Akka.Streams.ActorMaterializer actorMaterializer);
}

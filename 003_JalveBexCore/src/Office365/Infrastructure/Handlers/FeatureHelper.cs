using Akka.Streams;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Tasks;
using Serilog;
using NameAndGuidListRecord = JalveBex.Core.DTO.NameAndGuidListRecord;
using ProtectedObjectRequest = JalveBex.Core.Selridor.DTO.Request.ProtectedObjectRequest;

namespace JalveBex.Core.Office365.Infrastructure.Handlers;

/// <summary>
/// What one task's feature shares: its logger, configuration, error handling, progress sender and
/// stream materializer, and the staging of what it backs up.
/// </summary>
public sealed class FeatureHelper
{
    public delegate FeatureHelper Factory(string taskId, string featureId, ErrorHandler errorHandler,
        ITaskProgressSender taskProgressSender, ActorMaterializer actorMaterializer);

    private readonly string _taskId;
    private readonly string _featureId;
    private readonly CloudRestService.Factory _restServiceFactory;
    private readonly FilesystemStageProvider.Factory _stageProviderFactory;

    public FeatureHelper(string taskId, string featureId, ErrorHandler errorHandler,
        ITaskProgressSender taskProgressSender, ActorMaterializer actorMaterializer, ILogger logger,
        JalveBex.Core.DTO.Configuration configuration, CloudRestService.Factory restServiceFactory,
        FilesystemStageProvider.Factory stageProviderFactory)
    {
        _taskId = taskId;
        _featureId = featureId;
        ErrorHandler = errorHandler;
        TaskProgressSender = taskProgressSender;
        ActorMaterializer = actorMaterializer;
        Logger = logger;
        Configuration = configuration;
        _restServiceFactory = restServiceFactory;
        _stageProviderFactory = stageProviderFactory;
    }

    public ILogger Logger { get; }
    public JalveBex.Core.DTO.Configuration Configuration { get; }
    public ErrorHandler ErrorHandler { get; }
    public ITaskProgressSender TaskProgressSender { get; }
    public ActorMaterializer ActorMaterializer { get; }

    /// <summary>
    /// A stage provider on the task's staging folder, reporting to the server as this task.
    /// </summary>
    public IStageProvider GetStageProvider(ICloudTask task)
    {
        return _stageProviderFactory(Logger, _restServiceFactory(_taskId, _featureId), task.StagePath);
    }

    /// <summary>
    /// Adds to the task's progress: bytes transferred, objects and directories found, and the
    /// counter of objects and directories done or skipped. The progress sender adds these up and
    /// sends them every minute and at the end.
    /// </summary>
    public void SetProgress(ICloudTask task, long? transferSize = null, int? totalObjects = null,
        int? totalDirectories = null, Counter? diagnosticsCounter = null, TaskStateType? stateType = null)
    {
        TaskProgressSender.SetProgress(new DiagnosticData(task.Guid, task.FeatureId ?? _featureId, task.CancellationSource,
            diagnosticsCounter, new TotalCounter(transferSize, totalObjects, totalDirectories), stateType ?? TaskStateType.RUNNING));
    }

    /// <summary>
    /// The task's summary from the counts sent through the progress sender, and its state: done when
    /// every object and directory found was done or skipped and no error is reported, else failed
    /// (partial when something was done).
    /// </summary>
    public void SetTaskSummary(ICloudTask task, bool warningsOccured = false, bool errorsOccured = false)
    {
        var data = TaskProgressSender.Data;
        var summary = new TaskSummary(data.TotalCounter.ObjectCount, data.Counter.SkippedObjects, data.Counter.SuccessfulObjects,
            data.TotalCounter.DirectoryCount, data.Counter.SuccessfulDirectories, data.Counter.SkippedDirectories,
            data.TotalCounter.Size, TimeSpan.Zero, data.DeltaCounter.Size, data.DeltaCounter.SuccessfulObjects);
        task.State.TaskSummary = summary;

        var processedObjects = data.Counter.SuccessfulObjects + data.Counter.SkippedObjects;
        var processedDirectories = data.Counter.SuccessfulDirectories + data.Counter.SkippedDirectories;
        if (!errorsOccured && processedObjects >= data.TotalCounter.ObjectCount && processedDirectories >= data.TotalCounter.DirectoryCount)
        {
            task.State.StateType = TaskStateType.Success;
        }
        else
        {
            summary.Partial = data.Counter.SuccessfulObjects > 0 || data.Counter.SuccessfulDirectories > 0;
            task.State.StateType = TaskStateType.Failure;
        }

        if (warningsOccured)
        {
            Logger.Warning("Task {TaskGuid} finished with warnings", task.Guid);
        }

        Logger.Information("Processed {Objects} of {TotalObjects} objects and {Directories} of {TotalDirectories} directories",
            processedObjects, data.TotalCounter.ObjectCount, processedDirectories, data.TotalCounter.DirectoryCount);
    }

    /// <summary>
    /// Changes a container on the server; the answer keeps the given path (the server's has none).
    /// </summary>
    public async Task<ProtectedObjectDetails> UpdateContainerAsync(ICloudTask task, string guid, ProtectedObjectsPatchRequest request,
        string path = null)
    {
        task.CancellationSource.Token.ThrowIfCancellationRequested();
        using var restService = _restServiceFactory(_taskId, _featureId);
        var container = await restService.UpdateProtectedObjectAsync(guid, request, task.CancellationSource.Token);
        if (container != null)
        {
            container.Path ??= path;
        }

        return container;
    }

    /// <summary>
    /// The container of that name and type below the parent: the one there is (a deleted one is
    /// restored), else a new one with the external id. A restore of other data finds the container
    /// its backup made by its name.
    /// </summary>
    public async Task<ProtectedObjectDetails> RestoreContainerAsync(ICloudTask task, ProtectedObjectDetails parent, string name,
        ProtectedObjectType type, string externalSourceId)
    {
        var token = task.CancellationSource.Token;
        var path = $"{parent.Path}/{parent.Name}";
        using var restService = _restServiceFactory(_taskId, _featureId);
        var container = await restService.GetProtectedObjectsChildrenAsync(parent.Guid, true, FilterObjects.Containers, token)
                            .OrderBy(c => c.Deleted)
                            .FirstOrDefaultAsync(c => c.Name == name && c.Type == type, token)
                        ?? await restService.CreateProtectedObjectAsync(new ProtectedObjectRequest
                        {
                            ExternalSourceId = externalSourceId,
                            Name = name,
                            LastWriteTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            Parent = new NameAndGuidListRecord { Guid = parent.Guid, Name = parent.Name },
                            Type = type
                        }, token)
                        ?? throw new InvalidOperationException($"Could not create '{name}' {type}");

        if (container.Deleted)
        {
            container = await UpdateContainerAsync(task, container.Guid,
                new ProtectedObjectsPatchRequest { Deleted = false, ExternalSourceId = container.ExternalSourceId }, path);
        }

        container.Path ??= path;
        return container;
    }

    public bool ShouldRestoreDeletedObjects(ICloudTask task) => task.Options.Deleted;

    /// <summary>
    /// The objects the restore names (as they were at its point in time), split into containers
    /// and items, by guid. A guid the server does not know is logged and left out.
    /// </summary>
    public async Task<(Dictionary<string, ProtectedObjectDetails> Containers, Dictionary<string, ProtectedObjectDetails> Items)>
        PartitionIncludeObjectsInRestoreByTypeAsync(ICloudTask task)
    {
        var containers = new Dictionary<string, ProtectedObjectDetails>();
        var items = new Dictionary<string, ProtectedObjectDetails>();
        using var restService = _restServiceFactory(_taskId, _featureId);
        foreach (var guid in task.Options.IncludeInRestore.Distinct())
        {
            var protectedObject = await restService.GetProtectedObjectWithPathAsync(guid, task.Options.PointInTime, task.CancellationSource.Token);
            if (protectedObject == null)
            {
                Logger.Error("Agent could not find item '{Guid}' to restore", guid);
                continue;
            }

            (IsContainer(protectedObject.Type) ? containers : items)[guid] = protectedObject;
        }

        return (containers, items);
    }

    private static bool IsContainer(ProtectedObjectType type) =>
        type is ProtectedObjectType.ROOT or ProtectedObjectType.DIRECTORY or ProtectedObjectType.OFFICE365_CALENDAR
        || type.ToString().EndsWith("_DIRECTORY", StringComparison.Ordinal);
}

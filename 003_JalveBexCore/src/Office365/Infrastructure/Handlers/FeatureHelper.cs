using System.Runtime.CompilerServices;
using Akka.Streams;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Office365.Features.Sharepoint;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;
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
    private ICloudRestService _restService;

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
    /// The server's client for the containers of this task, made on first use.
    /// </summary>
    private ICloudRestService RestService => _restService ??= _restServiceFactory(_taskId, _featureId);

    /// <summary>
    /// Sets the task's summary from the counts sent through the progress sender, and its state:
    /// Success when everything counted was processed (backed up or skipped) and no error occurred,
    /// else Failure (partial when something was processed). Warnings are only logged.
    /// </summary>
    public void SetTaskSummary(ICloudTask task, bool warningsOccured = false, bool errorsOccured = false)
    {
        var data = TaskProgressSender.Data;
        var summary = new TaskSummary(data.TotalCounter.ObjectCount, data.Counter.SkippedObjects,
            data.Counter.SuccessfulObjects, data.TotalCounter.DirectoryCount, data.Counter.SuccessfulDirectories,
            data.Counter.SkippedDirectories, data.TotalCounter.Size, TimeSpan.Zero, data.DeltaCounter.Size,
            data.DeltaCounter.SuccessfulObjects);
        task.State.TaskSummary = summary;

        var processedObjects = data.Counter.SuccessfulObjects + data.Counter.SkippedObjects;
        var processedDirectories = data.Counter.SuccessfulDirectories + data.Counter.SkippedDirectories;
        if (!errorsOccured && processedObjects >= data.TotalCounter.ObjectCount &&
            processedDirectories >= data.TotalCounter.DirectoryCount)
        {
            task.State.StateType = TaskStateType.Success;
        }
        else
        {
            summary.Partial = processedObjects > 0 || processedDirectories > 0;
            task.State.StateType = TaskStateType.Failure;
        }

        Logger.Information("Processed {ProcessedObjects} of {TotalObjects} objects and {ProcessedDirectories} of {TotalDirectories} directories (warnings: {WarningsOccured})",
            processedObjects, data.TotalCounter.ObjectCount, processedDirectories, data.TotalCounter.DirectoryCount, warningsOccured);
    }

    #region Containers

    /// <summary>
    /// The container of this name and external id under the parent: the server returns the live one
    /// when there is one, else makes it. A deleted one is returned as it is, for the caller to restore.
    /// </summary>
    public async Task<ProtectedObjectDetails> RestoreContainerAsync(ICloudTask task, ProtectedObjectDetails parent,
        string name, ProtectedObjectType type, string externalSourceId = null)
    {
        return await CreateContainer(task, parent, name, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), type, externalSourceId)
               ?? throw new InvalidOperationException($"Could not create '{name}' {type}");
    }

    /// <summary>
    /// Makes a container under the parent (or gets the live one of the same external id); its Path
    /// is the parent's path and name, e.g. "/office365/sharepoint".
    /// </summary>
    public async Task<ProtectedObjectDetails> CreateContainer(ICloudTask task, ProtectedObjectDetails parent, string name,
        long lastWriteTime, ProtectedObjectType type, string externalSourceId = null, string metadata = null)
    {
        task.CancellationSource.Token.ThrowIfCancellationRequested();

        var container = await RestService.CreateProtectedObjectAsync(new ProtectedObjectRequest
        {
            ExternalSourceId = externalSourceId,
            Name = name,
            LastWriteTime = lastWriteTime,
            Metadata = metadata,
            Parent = new NameAndGuidListRecord { Guid = parent.Guid, Name = parent.Name },
            Type = type
        }, task.CancellationSource.Token);
        if (container != null)
        {
            container.Path ??= $"{parent.Path?.TrimEnd('/')}/{parent.Name}";
            container.ParentGuid ??= parent.Guid;
        }

        return container;
    }

    /// <summary>
    /// Patches the container; the answer keeps the given path.
    /// </summary>
    public async Task<ProtectedObjectDetails> UpdateContainerAsync(ICloudTask task, string guid,
        ProtectedObjectsPatchRequest request, string path = null)
    {
        task.CancellationSource.Token.ThrowIfCancellationRequested();

        var container = await RestService.UpdateProtectedObjectAsync(guid, request, task.CancellationSource.Token);
        if (container != null)
        {
            container.Path ??= path;
        }

        return container;
    }

    /// <summary>
    /// Marks the container deleted, or live again (any other state), with the external id it has now.
    /// </summary>
    internal Task<ProtectedObjectDetails> UpdateContainerAsync(ICloudTask task, string guid, ContainerState state,
        string externalSourceId)
    {
        return UpdateContainerAsync(task, guid, new ProtectedObjectsPatchRequest
        {
            Deleted = state == ContainerState.Deleted,
            ExternalSourceId = externalSourceId
        });
    }

    /// <summary>
    /// Deletes the container and everything below it (an asynchronous job of the server, waited for);
    /// false when the server did not confirm it.
    /// </summary>
    public Task<bool> RemoveContainerAsync(ICloudTask task, ProtectedObjectDetails container)
    {
        task.CancellationSource.Token.ThrowIfCancellationRequested();
        return RestService.DeleteContainerAsTaskAsync(container.Guid, task.CancellationSource.Token);
    }

    /// <summary>
    /// Deletes one protected object (a file's record).
    /// </summary>
    public Task<bool> RemoveObjectAsync(ProtectedObjectDetails protectedObject, CancellationToken token)
    {
        return RestService.DeleteProtectedObjectAsync(protectedObject.Guid, token);
    }

    /// <summary>
    /// The parent and every object below it in any container, at any depth, that are of the type,
    /// parents before their children, each with its Path (the names of its ancestors, as
    /// <see cref="CreateContainer"/> gives).
    /// </summary>
    public async IAsyncEnumerable<ProtectedObjectDetails> GetSynchronizedContainersAsync(ProtectedObjectDetails parent,
        ProtectedObjectType type, bool? deleted = null, FilterObjects? filterObjects = null,
        [EnumeratorCancellation] CancellationToken token = default)
    {
        if (parent.Type == type)
        {
            yield return parent;
        }

        var parents = new Queue<ProtectedObjectDetails>();
        parents.Enqueue(parent);
        while (parents.TryDequeue(out var current))
        {
            await foreach (var child in RestService.GetProtectedObjectsChildrenAsync(current.Guid, deleted,
                               filterObjects ?? FilterObjects.None, token))
            {
                if (child.Type == type)
                {
                    child.Path ??= $"{current.Path?.TrimEnd('/')}/{current.Name}";
                    child.ParentGuid ??= current.Guid;
                    yield return child;
                }
            }

            await foreach (var container in RestService.GetProtectedObjectsChildrenAsync(current.Guid, deleted,
                               FilterObjects.Containers, token))
            {
                container.Path ??= $"{current.Path?.TrimEnd('/')}/{current.Name}";
                parents.Enqueue(container);
            }
        }
    }

    #endregion
}

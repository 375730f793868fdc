using System.Runtime.CompilerServices;
using Akka.Streams;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Features.Sharepoint;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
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

    #region Containers

    /// <summary>
    /// The container of this name and type under the parent: the one there is (a live one before a
    /// deleted one), so that a restore, whose external id is not its backup's, finds it too; else the
    /// server's live one of the external id, or a new one. A deleted one is returned as it is, for the
    /// caller to restore.
    /// </summary>
    public async Task<ProtectedObjectDetails> RestoreContainerAsync(ICloudTask task, ProtectedObjectDetails parent,
        string name, ProtectedObjectType type, string externalSourceId = null)
    {
        using (var restService = _restServiceFactory(_taskId, _featureId))
        {
            var existing = await restService.GetProtectedObjectsChildrenAsync(parent.Guid, true, FilterObjects.Containers, task.CancellationSource.Token)
                .Where(c => c.Name == name && c.Type == type)
                .OrderBy(c => c.Deleted)
                .FirstOrDefaultAsync(task.CancellationSource.Token);
            if (existing != null)
            {
                existing.Path ??= $"{parent.Path?.TrimEnd('/')}/{parent.Name}";
                existing.ParentGuid ??= parent.Guid;
                return existing;
            }
        }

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
        using var restService = _restServiceFactory(_taskId, _featureId);
        var container = await restService.CreateProtectedObjectAsync(new ProtectedObjectRequest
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
    public async Task<bool> RemoveContainerAsync(ICloudTask task, ProtectedObjectDetails container)
    {
        task.CancellationSource.Token.ThrowIfCancellationRequested();
        using var restService = _restServiceFactory(_taskId, _featureId);
        return await restService.DeleteContainerAsTaskAsync(container.Guid, task.CancellationSource.Token);
    }

    /// <summary>
    /// Deletes one protected object (a file's record).
    /// </summary>
    public async Task<bool> RemoveObjectAsync(ProtectedObjectDetails protectedObject, CancellationToken token)
    {
        using var restService = _restServiceFactory(_taskId, _featureId);
        return await restService.DeleteProtectedObjectAsync(protectedObject.Guid, token);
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

        using var restService = _restServiceFactory(_taskId, _featureId);
        var parents = new Queue<ProtectedObjectDetails>();
        parents.Enqueue(parent);
        while (parents.TryDequeue(out var current))
        {
            await foreach (var child in restService.GetProtectedObjectsChildrenAsync(current.Guid, deleted,
                               filterObjects ?? FilterObjects.None, token))
            {
                if (child.Type == type)
                {
                    child.Path ??= $"{current.Path?.TrimEnd('/')}/{current.Name}";
                    child.ParentGuid ??= current.Guid;
                    yield return child;
                }
            }

            await foreach (var container in restService.GetProtectedObjectsChildrenAsync(current.Guid, deleted,
                               FilterObjects.Containers, token))
            {
                container.Path ??= $"{current.Path?.TrimEnd('/')}/{current.Name}";
                parents.Enqueue(container);
            }
        }
    }

    /// <summary>
    /// The containers of the type below the parent, at any depth, each with its Path; path is the
    /// Path of the parent's children.
    /// </summary>
    public async IAsyncEnumerable<ProtectedObjectDetails> GetChildrenContainersAsync(string parentGuid, ProtectedObjectType type,
        bool? deleted = null, string path = null, FilterObjects? filterObjects = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var restService = _restServiceFactory(_taskId, _featureId);
        var parents = new Queue<(string Guid, string Path)>();
        parents.Enqueue((parentGuid, path));
        while (parents.TryDequeue(out var current))
        {
            await foreach (var container in restService.GetProtectedObjectsChildrenAsync(current.Guid, deleted,
                               filterObjects ?? FilterObjects.Containers, cancellationToken))
            {
                container.Path ??= current.Path;
                container.ParentGuid ??= current.Guid;
                if (container.Type == type)
                {
                    yield return container;
                }

                parents.Enqueue((container.Guid, $"{container.Path?.TrimEnd('/')}/{container.Name}"));
            }
        }
    }

    /// <summary>
    /// The items (not containers) of the type right below the parent, each with the Path given.
    /// </summary>
    public async IAsyncEnumerable<ProtectedObjectDetails> GetChildrenItemsAsync(string parentGuid, ProtectedObjectType type,
        bool? deleted = null, string path = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var restService = _restServiceFactory(_taskId, _featureId);
        await foreach (var item in restService.GetProtectedObjectsChildrenAsync(parentGuid, deleted, FilterObjects.ExcludeFolders,
                           cancellationToken))
        {
            if (item.Type == type)
            {
                item.Path ??= path;
                item.ParentGuid ??= parentGuid;
                yield return item;
            }
        }
    }

    #endregion

    /// <summary>
    /// Notes the object the task works on now.
    /// </summary>
    public void UpdateLastProcessedObject(ICloudTask task, string objectId)
    {
        Logger.Debug("Task {TaskGuid} processes '{ObjectId}'", task.Guid, objectId);
    }

    #region Restore

    public bool ShouldRestoreDeletedObjects(ICloudTask task) => task.Options.Deleted;

    /// <summary>
    /// The objects the restore names (as they were at its point in time), split into containers
    /// and items, by guid. A guid the server does not know is logged and left out.
    /// </summary>
    public Task<(Dictionary<string, ProtectedObjectDetails> Containers, Dictionary<string, ProtectedObjectDetails> Items)>
        PartitionIncludeObjectsInRestoreByTypeAsync(ICloudTask task) =>
        PartitionAsync(task.Options.IncludeInRestore, task, task.Options.PointInTime);

    /// <summary>
    /// The objects named (as they were at the point in time), split into containers and items, by
    /// guid; an item comes with its container (<see cref="ProtectedObjectVersionListRecord.Directory"/>).
    /// </summary>
    public async Task<(Dictionary<string, ProtectedObjectDetails> Containers, Dictionary<string, ProtectedObjectVersionListRecord> Items)>
        PartitionIncludeObjectsInRestoreByTypeAsync(IReadOnlyCollection<string> includeObjectsInRestore, ICloudTask task, long? pointInTime)
    {
        var (containers, items) = await PartitionAsync(includeObjectsInRestore, task, pointInTime);
        var records = new Dictionary<string, ProtectedObjectVersionListRecord>();
        using var restService = _restServiceFactory(_taskId, _featureId);
        foreach (var (guid, item) in items)
        {
            var directory = await restService.GetProtectedObjectWithPathAsync(item.ParentGuid, null, task.CancellationSource.Token);
            records[guid] = new ProtectedObjectVersionListRecord(item, directory);
        }

        return (containers, records);
    }

    private async Task<(Dictionary<string, ProtectedObjectDetails> Containers, Dictionary<string, ProtectedObjectDetails> Items)>
        PartitionAsync(IEnumerable<string> includeObjectsInRestore, ICloudTask task, long? pointInTime)
    {
        var containers = new Dictionary<string, ProtectedObjectDetails>();
        var items = new Dictionary<string, ProtectedObjectDetails>();
        using var restService = _restServiceFactory(_taskId, _featureId);
        foreach (var guid in includeObjectsInRestore.Distinct())
        {
            var protectedObject = await restService.GetProtectedObjectWithPathAsync(guid, pointInTime, task.CancellationSource.Token);
            if (protectedObject == null)
            {
                Logger.Error("Agent could not find item '{Guid}' to restore", guid);
                continue;
            }

            (IsContainer(protectedObject.Type) ? containers : items)[guid] = protectedObject;
        }

        return (containers, items);
    }

    /// <summary>
    /// The containers of the type a restore makes at the destination: each container it names and
    /// every one below it (their items are restored too), and, when the restore has no path of its
    /// own, the containers above them and above the items it names, so that all go back where they
    /// were. The feature's top container ("/office365" + featureName) stands for the destination
    /// itself and is left out. Each comes with its Path.
    /// </summary>
    public async IAsyncEnumerable<DetailsRestoreObject> GetSourceContainersAsync(
        IReadOnlyDictionary<string, ProtectedObjectDetails> containers, IReadOnlyDictionary<string, ProtectedObjectVersionListRecord> items,
        ICloudTask task, bool deleted, string featureName, bool hasPath, ProtectedObjectType type)
    {
        var token = task.CancellationSource.Token;
        bool IsFeatureContainer(ProtectedObjectDetails container) =>
            container.Name == featureName && container.Path?.TrimEnd('/') == "/office365";

        foreach (var container in containers.Values)
        {
            await foreach (var below in GetSynchronizedContainersAsync(container, type, deleted, token: token))
            {
                if (!IsFeatureContainer(below))
                {
                    yield return new DetailsRestoreObject(below);
                }
            }
        }

        if (hasPath)
        {
            yield break;
        }

        using var restService = _restServiceFactory(_taskId, _featureId);
        foreach (var start in containers.Values.Select(c => c.ParentGuid).Concat(items.Values.Select(i => i.Directory?.Guid)))
        {
            var parent = string.IsNullOrEmpty(start) ? null : await restService.GetProtectedObjectWithPathAsync(start, null, token);
            while (parent != null && parent.Type == type && !IsFeatureContainer(parent))
            {
                yield return new DetailsRestoreObject(parent, false);
                parent = await restService.GetProtectedObjectWithPathAsync(parent.ParentGuid, null, token);
            }
        }
    }

    private static bool IsContainer(ProtectedObjectType type) =>
        type is ProtectedObjectType.ROOT or ProtectedObjectType.DIRECTORY or ProtectedObjectType.ARCHIVE_DIRECTORY
            or ProtectedObjectType.OFFICE365_CALENDAR
        || type.ToString().EndsWith("_DIRECTORY", StringComparison.Ordinal);

    #endregion
}

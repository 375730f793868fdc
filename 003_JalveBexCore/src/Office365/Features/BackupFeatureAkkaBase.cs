using System.Collections.Concurrent;
using System.Net.Http;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Collections;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using Configuration = JalveBex.Core.DTO.Configuration;
using NameAndGuidListRecord = JalveBex.Core.DTO.NameAndGuidListRecord;
using ProtectedObjectType = JalveBex.Core.Cloud.Models.ProtectedObjectType;
using FilterObjects = JalveBex.Core.Cloud.Models.FilterObjects;
using TaskStateType = JalveBex.Core.Cloud.Models.TaskStateType;

namespace JalveBex.Core.Office365.Features;

/// <summary>
/// Shared run of a backup feature on Akka streams: it takes the task, reads the synchronization
/// tokens and the items left unprotected by earlier runs, lets the feature synchronize its
/// containers and items (<see cref="StartFlow"/>), then stores the tokens and the unprotected items
/// and sets the task's state and summary from the counts sent through the progress sender.
/// TContainer is the source's container type (folder, calendar, drive folder), TItem its item type.
/// </summary>
public abstract class BackupFeatureAkkaBase<TContainer, TItem> : IBackupTask
    where TContainer : Entity
    where TItem : Entity
{
    private readonly IProviderBase<TContainer> _providerBase;
    private readonly IPublicCloudRestService _restService;
    private IStageProvider _stageProvider;
    private bool _ownsStageProvider;

    protected readonly FeatureHelper _featureHelper;

    /// <summary>
    /// Which containers had their items listed in this run (see <see cref="BackupContainersAsync"/>).
    /// </summary>
    protected readonly ContainersInformation _containersInformation = new();

    /// <summary>
    /// Without a stage provider the one of the feature helper for the task is used, opened when the
    /// task starts and closed when it ends.
    /// </summary>
    protected BackupFeatureAkkaBase(ILogger logger, FeatureHelper featureHelper, IProviderBase<TContainer> providerBase,
        IPublicCloudRestService restService, ErrorHandler errorHandler, Configuration configuration,
        TransferTimeHandler transferTimeHandler, IStageProvider stageProvider)
    {
        Logger = logger;
        _featureHelper = featureHelper;
        _providerBase = providerBase;
        _restService = restService;
        ErrorHandler = errorHandler;
        Configuration = configuration;
        TransferTimeHandler = transferTimeHandler;
        _stageProvider = stageProvider;
    }

    /// <summary>
    /// The form the Exchange features call: the account backed up is kept for their run (mail and
    /// calendars are on no drive).
    /// </summary>
    protected BackupFeatureAkkaBase(ILogger logger, IPublicCloudRestService restService, WellKnownDriveName driveName,
        IProviderBase<TContainer> providerBase, FeatureHelper featureHelper, User sourceAccount, IStageProvider stageProvider,
        ErrorHandler errorHandler, Configuration configuration, TransferTimeHandler transferTimeHandler)
        : this(logger, featureHelper, providerBase, restService, errorHandler, configuration, transferTimeHandler, stageProvider)
    {
        SourceAccount = sourceAccount;
    }

    public ILogger Logger { get; set; }

    /// <summary>
    /// The account backed up, when the feature hands it to the base.
    /// </summary>
    protected User SourceAccount { get; }

    protected ErrorHandler ErrorHandler { get; }

    protected Configuration Configuration { get; }

    protected TransferTimeHandler TransferTimeHandler { get; }

    protected IStageProvider StageProvider => _stageProvider ?? throw new InvalidOperationException("The task has not started");

    protected ActorMaterializer ActorMaterializer { get; private set; }

    /// <summary>
    /// The task being run; set when <see cref="ExecuteTaskAsync"/> starts.
    /// </summary>
    protected ICloudTask Task { get; private set; }

    /// <summary>
    /// The containers the backup knows of (stored ones and the ones made in this run), shared by the
    /// stream stages.
    /// </summary>
    protected LockingList<ProtectedObjectDetails> WorkingContainers { get; set; } = new();

    /// <summary>
    /// Name of the feature's top container, and the protected-object types of its containers and
    /// items; a feature sets its own.
    /// </summary>
    protected string FeatureName { get; set; }

    protected ProtectedObjectType ContainerType { get; set; } = ProtectedObjectType.DIRECTORY;

    protected ProtectedObjectType ItemType { get; set; } = ProtectedObjectType.FILE;

    /// <summary>
    /// Every token read is dropped when the task asks for a full backup, so all is read again.
    /// </summary>
    protected bool ForceFullBackup { get; set; }

    /// <summary>
    /// Tokens by optional-property key (<see cref="OptionalPropertiesNames"/>); what is here at the
    /// end of a successful run is sent back as the task's optional properties.
    /// </summary>
    protected ConcurrentDictionary<string, SynchronizationToken> SynchonizationTokens { get; } = new();

    /// <summary>
    /// Items that earlier runs could not back up, by item id; an item backed up in this run leaves,
    /// an item that fails joins.
    /// </summary>
    protected ConcurrentDictionary<string, TItem> UnprotectedItems { get; } = new();

    /// <summary>
    /// Raised with a container whose items must be listed again (for example one moved or restored),
    /// so that the feature backs them up in <see cref="BackupContainersAsync"/>.
    /// </summary>
    protected EventHandler<ProtectedObjectDetails> AddContainerToSynchronizeEventHandler { get; set; } = (_, _) => { };

    private readonly ConcurrentDictionary<string, TItem> _protectedItems = new();

    /// <summary>
    /// The feature's own synchronization of containers and items for the task.
    /// </summary>
    public abstract System.Threading.Tasks.Task StartFlow(ICloudTask task);

    public virtual ValueTask DisposeAsync()
    {
        UnprotectedItems.Clear();
        _protectedItems.Clear();

        return default;
    }

    /// <summary>
    /// Errors that end the task (the source refused, the server failed) reach the caller, which sets
    /// the task's state from them; an error of one item or container is only counted.
    /// </summary>
    public async System.Threading.Tasks.Task ExecuteTaskAsync(ICloudTask cloudTask, IPublicCloudRestService restService,
        Configuration configuration, ErrorHandler errorHandler, ITaskProgressSender taskProgressSender,
        ActorMaterializer actorMaterializer)
    {
        ArgumentNullException.ThrowIfNull(cloudTask);

        Task = cloudTask;
        ActorMaterializer = actorMaterializer;
        ForceFullBackup = cloudTask.Options.ForceFullBackup;

        if (_stageProvider == null)
        {
            _stageProvider = _featureHelper.GetStageProvider(cloudTask);
            _ownsStageProvider = true;
        }

        try
        {
            LoadSynchronizationTokens(cloudTask);
            await LoadUnprotectedItemsAsync(cloudTask.CancellationSource.Token);

            await StartFlow(cloudTask);

            await SendSynchronizationTokensAsync(cloudTask);
            await SendUnprotectedItemsAsync(cloudTask.CancellationSource.Token);

            SetTaskStatusAndSummary(cloudTask);
        }
        finally
        {
            if (_ownsStageProvider)
            {
                _stageProvider.Dispose();
                _stageProvider = null;
                _ownsStageProvider = false;
            }
        }
    }

    #region Containers

    /// <summary>
    /// The feature's top container under the task's feature container (or, when the task names
    /// none, under the task's user): made when missing, restored when deleted. The server returns the
    /// live container of the same parent and external id when there is one.
    /// </summary>
    protected async Task<ProtectedObjectDetails> RestoreContainerAsync(ICloudTask task, string name, string externalSourceId)
    {
        var parentGuid = task.FeatureContainerGuid ?? (task as IUserCloudTask)?.UserGuid
            ?? throw new InvalidOperationException("Missing feature container of the task");

        var parent = new ProtectedObjectDetails
        {
            Guid = parentGuid,
            Name = string.Empty,
            ExternalSourceId = null,
            LastVersion = null,
            ParentGuid = null,
            Path = string.Empty
        };

        var container = await CreateContainerAsync(task, parent, name, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), externalSourceId)
            ?? throw new InvalidOperationException($"Could not create '{name}' {ContainerType}");

        if (container.Deleted)
        {
            container = await UpdateContainerAsync(task, container.Guid, false, externalSourceId);
        }

        container.Path = string.Empty;
        return container;
    }

    /// <summary>
    /// The parent and every live container below it, parents before their children, each with its
    /// Path (the names of its ancestors below the parent, e.g. "/onedrive/Documents").
    /// </summary>
    protected async IAsyncEnumerable<ProtectedObjectDetails> GetSynchronizedContainersAsync(ProtectedObjectDetails parent,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        yield return parent;

        var parents = new Queue<ProtectedObjectDetails>();
        parents.Enqueue(parent);
        while (parents.TryDequeue(out var current))
        {
            await foreach (var child in _restService.GetProtectedObjectsChildrenAsync(current.Guid, false, FilterObjects.Containers, cancellationToken))
            {
                child.Path ??= $"{current.Path}/{current.Name}";
                parents.Enqueue(child);
                yield return child;
            }
        }
    }

    /// <summary>
    /// Creating a container for an external id drops the local token kept for that id, so its
    /// items are read again from the start. The metadata is the container's own (e.g. a calendar's
    /// color and group).
    /// </summary>
    protected async Task<ProtectedObjectDetails> CreateContainerAsync(ICloudTask task, ProtectedObjectDetails parent, string name,
        long lastWriteTime, string externalSourceId = null, string metadata = null, bool isRestored = false)
    {
        task.CancellationSource.Token.ThrowIfCancellationRequested();

        var request = new ProtectedObjectRequest
        {
            ExternalSourceId = externalSourceId,
            Name = name,
            LastWriteTime = lastWriteTime,
            Metadata = metadata,
            Parent = new NameAndGuidListRecord { Guid = parent.Guid, Name = parent.Name },
            Type = ContainerType
        };

        if (!string.IsNullOrEmpty(externalSourceId))
        {
            _ = SynchonizationTokens.TryRemove(OptionalPropertiesNames.LocalSynchronizationToken + externalSourceId, out _);
        }

        var container = await _restService.CreateProtectedObjectAsync(request, task.CancellationSource.Token);
        if (container != null)
        {
            container.Path ??= $"{parent.Path}/{parent.Name}";
            container.ParentGuid ??= parent.Guid;
        }

        // Restored: a deleted container the server gives back for the external id is live again.
        if (isRestored && container is { Deleted: true })
        {
            container = await UpdateContainerAsync(task, container.Guid, false, externalSourceId);
        }

        return container;
    }

    /// <summary>
    /// The updated container keeps the Path of the working container with its guid.
    /// </summary>
    protected async Task<ProtectedObjectDetails> UpdateContainerAsync(ICloudTask task, string guid, bool deleted,
        string externalSourceId = null)
    {
        var request = new ProtectedObjectsPatchRequest
        {
            Deleted = deleted,
            ExternalSourceId = externalSourceId
        };

        if (!string.IsNullOrEmpty(externalSourceId))
        {
            _ = SynchonizationTokens.TryRemove(OptionalPropertiesNames.LocalSynchronizationToken + externalSourceId, out _);
        }

        task.CancellationSource.Token.ThrowIfCancellationRequested();

        var container = await _restService.UpdateProtectedObjectAsync(guid, request, task.CancellationSource.Token);
        if (container != null)
        {
            container.Path ??= WorkingContainers.FirstOrDefault(c => c.Guid == guid)?.Path;
        }

        return container;
    }

    /// <summary>
    /// Deletes the container and everything below it on the server (an asynchronous job waited
    /// for); false when the server did not confirm it.
    /// </summary>
    protected async Task<bool> RemoveContainerAsync(ICloudTask task, ProtectedObjectDetails container, CancellationToken cancellationToken)
    {
        task.CancellationSource.Token.ThrowIfCancellationRequested();

        if (!await _restService.DeleteContainerAsTaskAsync(container.Guid, cancellationToken))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(container.ExternalSourceId))
        {
            _ = SynchonizationTokens.TryRemove(OptionalPropertiesNames.LocalSynchronizationToken + container.ExternalSourceId, out _);
        }

        return true;
    }

    #endregion

    #region Items of containers

    /// <summary>
    /// The unprotected items that belong to the container; by default items are not bound to a
    /// container, so all of them are given only when no container is.
    /// </summary>
    public virtual ConcurrentDictionary<string, TItem> FilterUnprotectedItemsToBackup(User sourceAccount, ProtectedObjectDetails container)
    {
        return container == null
            ? new ConcurrentDictionary<string, TItem>(UnprotectedItems)
            : new ConcurrentDictionary<string, TItem>();
    }

    /// <summary>
    /// The items of each container, paired with it.
    /// </summary>
    protected virtual Flow<ProtectedObjectDetails, (ProtectedObjectDetails container, TItem driveItem), NotUsed>
        GetItemsFlow(ICloudTask task, User sourceAccount)
    {
        throw new NotSupportedException($"{GetType().Name} does not list the items of a container");
    }

    /// <summary>
    /// Each item of the source paired with the container it belongs to.
    /// </summary>
    protected virtual Flow<TItem, (ProtectedObjectDetails container, TItem driveItem), NotUsed>
        ConnectCloudItemToContainerFlow(string userId, List<ProtectedObjectDetails> synchronizedContainers)
    {
        throw new NotSupportedException($"{GetType().Name} does not place items in containers");
    }

    /// <summary>
    /// Backs up each item of a container: its metadata and its content.
    /// </summary>
    protected virtual Flow<(ProtectedObjectDetails containerDetails, TItem source), (ProtectedObjectDetails container, TItem driveItem,
        Office365ChangeType changeType, bool contentIsUploaded, bool metadataIsUploaded, Exception exception), NotUsed>
        BackupItemsFlow(ICloudTask task, User sourceAccount)
    {
        throw new NotSupportedException($"{GetType().Name} does not back up the items of a container");
    }

    /// <summary>
    /// Turns the result of an item's backup into whether it is backed up and whether it counts as
    /// skipped.
    /// </summary>
    protected virtual Flow<(ProtectedObjectDetails container, TItem driveItem, Office365ChangeType changeType,
        bool contentIsUploaded, bool metadataIsUploaded, Exception exception), (ProtectedObjectDetails container, TItem driveItem,
        Office365ChangeType changeType, bool contentIsUploaded, bool skipContainerDeleteCompletion), NotUsed> ExceptionFlow()
    {
        throw new NotSupportedException($"{GetType().Name} does not handle the results of its items");
    }

    /// <summary>
    /// Backs up every item of the containers (<see cref="GetItemsFlow"/>, <see cref="BackupItemsFlow"/>,
    /// <see cref="ExceptionFlow"/>) and counts them. When the items of a container could not be
    /// listed, the global token of this run is not kept, so the next run reads the changes again.
    /// </summary>
    protected async System.Threading.Tasks.Task BackupContainersAsync(ICloudTask task, IReadOnlyCollection<ProtectedObjectDetails> containers,
        User sourceAccount)
    {
        if (containers.Count == 0)
        {
            return;
        }

        await Source.From(containers)
            .Via(GetItemsFlow(task, sourceAccount))
            .Via(BackupItemsFlow(task, sourceAccount))
            .Via(ExceptionFlow())
            .RunForeach(current =>
            {
                _featureHelper.SetProgress(task, totalObjects: 1);
                if (current.contentIsUploaded)
                {
                    _featureHelper.SetProgress(task, diagnosticsCounter: new Counter(successfulObjects: 1));
                    ErrorHandler.ClearError(current.driveItem.Id);
                }
                else if (current.skipContainerDeleteCompletion)
                {
                    _featureHelper.SetProgress(task, diagnosticsCounter: new Counter(skippedObjects: 1));
                }

                TrackUnprotectedItem(current.driveItem, current.contentIsUploaded || current.skipContainerDeleteCompletion);
            }, ActorMaterializer);

        var notRead = containers.Where(c => !_containersInformation.IsRead(c)).ToList();
        if (notRead.Count > 0)
        {
            Logger.Warning("The items of {Count} containers could not be read; the synchronization token is not kept", notRead.Count);
            _ = SynchonizationTokens.TryRemove(OptionalPropertiesNames.GlobalSynchronizationToken, out _);
        }
    }

    /// <summary>
    /// Staged items are confirmed to the server in one call: a backed-up item as stored ("ready to
    /// store"), an item whose content failed after its version was made as refused. The result of
    /// each item: its container, the item, its change, the reference object, whether it is backed
    /// up, whether it was skipped, and its error.
    /// </summary>
    protected Flow<IEnumerable<StageObject<T>>, List<(ProtectedObjectDetails, T, Office365ChangeType, ProtectedObjectDetails, bool, bool, Exception)>, NotUsed>
        SendConfirmationSavedFiles<T>(CancellationToken cancellationToken) where T : Entity
    {
        return Flow.Create<IEnumerable<StageObject<T>>>()
            .SelectAsync(1, async batch =>
            {
                var stageObjects = batch.ToList();
                var confirmations = stageObjects
                    .Where(s => !string.IsNullOrEmpty(s.VersionGuid))
                    .ToList();

                try
                {
                    var notFound = confirmations.Count == 0
                        ? new List<string>()
                        : await _restService.SendConfirmationSavedFilesToFileSystemAsync(
                            confirmations.Select(s => s.ToConfirmationSaveFileRequest()), cancellationToken);

                    return stageObjects.Select(s =>
                    {
                        if (s.BackedUp && notFound.Contains(s.VersionGuid))
                        {
                            var exception = new InvalidOperationException($"Can't confirm object with version guid '{s.VersionGuid}'");
                            ErrorHandler.SetError(s.ExternalSourceId, exception);
                            return (s.Container, s.Item, s.ChangeType, s.UploadMetadataProtectedObject, false, s.Skipped, (Exception)exception);
                        }

                        return (s.Container, s.Item, s.ChangeType, s.UploadMetadataProtectedObject, s.BackedUp, s.Skipped, s.Exception);
                    }).ToList();
                }
                catch (Exception exception)
                {
                    if (TaskStateHandler.ShouldInterruptTask(exception))
                    {
                        throw;
                    }

                    Logger.ErrorWithSource(exception, "has thrown an exception", GetType().Name, nameof(SendConfirmationSavedFiles));
                    return stageObjects.Select(s =>
                    {
                        ErrorHandler.SetError(s.ExternalSourceId, exception);
                        return (s.Container, s.Item, s.ChangeType, s.UploadMetadataProtectedObject, false, s.Skipped, exception);
                    }).ToList();
                }
            });
    }

    /// <summary>
    /// A backed-up (or skipped) item leaves the unprotected items, a failed one joins them with the
    /// time it failed, so the next run takes it again.
    /// </summary>
    protected void TrackUnprotectedItem(TItem item, bool isProtected)
    {
        if (isProtected)
        {
            if (UnprotectedItems.TryRemove(item.Id, out var removed))
            {
                _protectedItems[item.Id] = removed;
            }

            return;
        }

        item.AdditionalData ??= new Dictionary<string, object>();
        item.AdditionalData[UnprotectedAtKey] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        UnprotectedItems[item.Id] = item;
        _protectedItems.TryRemove(item.Id, out _);
    }

    #endregion

    #region Synchronization tokens

    /// <summary>
    /// The token of the whole source, or an empty one.
    /// </summary>
    protected SynchronizationToken GetGlobalSynchronizationTokenOrEmpty()
    {
        return SynchonizationTokens.TryGetValue(OptionalPropertiesNames.GlobalSynchronizationToken, out var token)
            ? token
            : new SynchronizationToken();
    }

    protected SynchronizationToken GetLocalSynchronizationTokenOrEmpty(string externalSourceId)
    {
        return SynchonizationTokens.TryGetValue(OptionalPropertiesNames.LocalSynchronizationToken + externalSourceId, out var token)
            ? token
            : new SynchronizationToken();
    }

    /// <summary>
    /// An unset token is not kept, so it never replaces a valid one.
    /// </summary>
    protected bool TrySetGlobalSynchronizationToken(SynchronizationToken token)
    {
        if (token is { IsSet: true })
        {
            SynchonizationTokens[OptionalPropertiesNames.GlobalSynchronizationToken] = token.DeepCopy();
            return true;
        }

        return false;
    }

    /// <summary>
    /// The token of one container (by its external id), kept when it is set.
    /// </summary>
    protected bool TrySetLocalSynchronizationToken(string externalSourceId, SynchronizationToken token)
    {
        if (token is { IsSet: true })
        {
            SynchonizationTokens[OptionalPropertiesNames.LocalSynchronizationToken + externalSourceId] = token.DeepCopy();
            return true;
        }

        return false;
    }

    /// <summary>
    /// The global token and the local ones (prefix plus the container's external id) that the task
    /// carries; a value that is not a token is logged and left out.
    /// </summary>
    private void LoadSynchronizationTokens(ICloudTask task)
    {
        SynchonizationTokens.Clear();
        if (ForceFullBackup)
        {
            Logger.Information("Full backup requested: synchronization tokens are not used");
            return;
        }

        foreach (var (key, value) in task.OptionalProperties)
        {
            if (key != OptionalPropertiesNames.GlobalSynchronizationToken &&
                !key.StartsWith(OptionalPropertiesNames.LocalSynchronizationToken, StringComparison.Ordinal))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                Logger.Error("Could not load {@currentTokenName}. Last value is {@currentTokenValue}", key, value);
                continue;
            }

            SynchonizationTokens[key] = new SynchronizationToken(value);
        }

        Logger.Verbose("Synchronization tokens from task: {@op}", SynchonizationTokens);
    }

    /// <summary>
    /// Sent with PATCH, so tokens stored for other keys are kept.
    /// </summary>
    private async System.Threading.Tasks.Task SendSynchronizationTokensAsync(ICloudTask task)
    {
        var tokens = SynchonizationTokens.Where(t => t.Value.IsSet).ToDictionary(t => t.Key, t => t.Value.ToString());
        if (tokens.Count == 0)
        {
            return;
        }

        if (await _restService.SendOptionalPropertiesAsync(task.Guid, tokens, HttpMethod.Patch, task.CancellationSource.Token))
        {
            Logger.Debug("Agent has sent {@numberOf} synchronization tokens", tokens.Count);
        }
        else
        {
            Logger.Error("Agent has not sent {@numberOf} synchronization tokens", tokens.Count);
        }
    }

    #endregion

    #region Unprotected items

    internal static string UnprotectedAtKey = "UnprotectedAt";

    /// <summary>
    /// The server keeps the unprotected items of the task's entity and feature; each is kept as the
    /// item's JSON. An entry that cannot be read is skipped.
    /// </summary>
    private async System.Threading.Tasks.Task LoadUnprotectedItemsAsync(CancellationToken cancellationToken)
    {
        UnprotectedItems.Clear();
        _protectedItems.Clear();
        if (ForceFullBackup)
        {
            return;
        }

        var serializer = new Serializer();
        await foreach (var unprotected in _restService.GetAllUnprotectedObjectsAsync([typeof(TItem).Name], cancellationToken))
        {
            try
            {
                var item = serializer.DeserializeObject<TItem>(unprotected.Metadata);
                if (item?.Id != null)
                {
                    UnprotectedItems[item.Id] = item;
                }
            }
            catch (Exception exception)
            {
                Logger.Warning(exception, "Unprotected object {ExternalSourceId} could not be read", unprotected.ExternalSourceId);
            }
        }

        if (!UnprotectedItems.IsEmpty)
        {
            Logger.Information("The JalveBex has found {UnprotectedItemsCount} {ItemTypeValue} to backup from last backup",
                UnprotectedItems.Count, ItemType);
        }
    }

    private async System.Threading.Tasks.Task SendUnprotectedItemsAsync(CancellationToken cancellationToken)
    {
        var serializer = new Serializer();
        if (!UnprotectedItems.IsEmpty)
        {
            await _restService.SendUnprotectedObjectsAsync(UnprotectedItems.Select(ui => new UnprotectedObjectRequest
            {
                ExternalSourceId = ui.Key,
                Type = typeof(TItem).Name,
                Metadata = serializer.SerializeObject(ui.Value)
            }).ToList(), cancellationToken);
        }

        if (!_protectedItems.IsEmpty)
        {
            await _restService.DeleteUnprotectedObjectAsync(_protectedItems.Keys.Select(id => new UnprotectedObjectRequest
            {
                ExternalSourceId = id,
                Type = typeof(TItem).Name
            }).ToList(), cancellationToken);
            _protectedItems.Clear();
        }
    }

    #endregion

    /// <summary>
    /// The summary and state of the feature helper (<see cref="FeatureHelper.SetTaskSummary"/>), with
    /// the time spent transferring.
    /// </summary>
    private void SetTaskStatusAndSummary(ICloudTask task)
    {
        _featureHelper.SetTaskSummary(task);
        ((TaskSummary)task.State.TaskSummary).BackupTransferTime = TransferTimeHandler.Elapsed.Milliseconds;
    }
}

using System.Runtime.CompilerServices;
using Akka.Configuration;
using Akka.Streams;
using Akka.Util.Internal;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Office365.Infrastructure.Converters;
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
using FilterObjects = JalveBex.Core.Cloud.Models.FilterObjects;
using ProtectedObjectType = JalveBex.Core.Cloud.Models.ProtectedObjectType;

namespace JalveBex.Core.Office365.Features;

/// <summary>
/// Shared run of a restore feature: it reads the objects the task names (a container is restored
/// with everything below it, an item alone), makes the path to restore to and the containers at the
/// destination (found by name, made when missing), then lets the feature restore the items
/// (<see cref="RestoreItemsAsync"/>): once for the items named one by one, once for the items of each
/// container. The task's state and summary come from the counts sent through the progress sender.
/// TContainer is the destination's container type (drive folder, mail folder...), TItem its item type.
/// </summary>
public abstract class RestoreFeatureBase<TContainer, TItem> : IAsyncDisposable
    where TContainer : Entity
    where TItem : Entity
{
    private readonly IProviderBase<TContainer> _providerBase;

    protected RestoreFeatureBase(ILogger logger, IPublicCloudRestService cloudRestService, IProviderBase<TContainer> providerBase,
        FeatureHelper featureHelper, User destinationAccount, ErrorHandler errorHandler, Configuration configuration,
        TransferTimeHandler transferTimeHandler, IStageProvider stageProvider)
    {
        Logger = logger;
        CloudRestService = cloudRestService;
        _providerBase = providerBase;
        FeatureHelper = featureHelper;
        DestinationAccount = destinationAccount;
        ErrorHandler = errorHandler;
        Configuration = configuration;
        TransferTimeHandler = transferTimeHandler;
        StageProvider = stageProvider;
    }

    public ILogger Logger { get; set; }

    protected IPublicCloudRestService CloudRestService { get; }

    protected FeatureHelper FeatureHelper { get; }

    protected User DestinationAccount { get; }

    protected ErrorHandler ErrorHandler { get; }

    protected Configuration Configuration { get; }

    protected TransferTimeHandler TransferTimeHandler { get; }

    protected IStageProvider StageProvider { get; }

    /// <summary>
    /// The protected-object types of the feature's containers and items, and the name of its top
    /// container, which sits in the task's feature container (<see cref="CloudName"/>).
    /// </summary>
    internal abstract Lazy<ProtectedObjectType> ContainerType { get; }

    internal abstract Lazy<string> FeatureName { get; }

    internal abstract Lazy<ProtectedObjectType> ItemType { get; }

    internal Lazy<string> CloudName => new(() => "office365");

    /// <summary>
    /// The path of the containers right below the feature's top container ("/office365/contacts").
    /// </summary>
    internal Lazy<string> _rootPath => new(() => $"/{CloudName.Value}/{FeatureName.Value}");

    internal Config ActorConfiguration { get; set; } = ConfigurationFactory.Default();

    /// <summary>
    /// The task's overwrite option; set when the task starts.
    /// </summary>
    protected Lazy<bool> _overwrite = new(() => false);

    protected internal readonly AtomicCounter _successItemsCount = new(0);
    protected internal readonly AtomicCounter _totalProcessedItemsCount = new(0);
    protected internal readonly AtomicCounter _totalSkippedItemsCount = new(0);

    /// <summary>
    /// What the feature needs for all its items (e.g. the destination's drive); none by default.
    /// </summary>
    internal virtual Task<Dictionary<string, object>> GetAdditionalDataAsync(IUserCloudTask task, User user)
    {
        return Task.FromResult<Dictionary<string, object>>(null);
    }

    /// <summary>
    /// Restores the items into their restored containers (the entry point when theirs is not among
    /// them); currentContainer is the container whose items these are, null for items named one by one.
    /// </summary>
    internal abstract Task RestoreItemsAsync(IUserCloudTask task, IEnumerable<ProtectedObjectVersionListRecord> includeInRestoreItems,
        TContainer entryPoint, Dictionary<string, TContainer> restoredSourceContainers, TContainer currentContainer,
        Dictionary<string, object> additionalData = null);

    public virtual ValueTask DisposeAsync()
    {
        return default;
    }

    public async Task ExecuteTaskAsync(ICloudTask cloudTask, IPublicCloudRestService cloudRestService, Configuration configuration,
        ErrorHandler errorHandler, ITaskProgressSender taskProgressSender, ActorMaterializer actorMaterializer)
    {
        var task = (IUserCloudTask)cloudTask;
        var token = task.CancellationSource.Token;
        _overwrite = new Lazy<bool>(() => task.Options.Overwrite);

        var additionalData = await GetAdditionalDataAsync(task, DestinationAccount);

        // Containers named by the task come with every container below them, items alone; both come
        // with the containers above them up to the feature's top one, so they go back where they were.
        var containersToRestore = new List<ProtectedObjectDetails>();
        var parentContainers = new Dictionary<string, ProtectedObjectDetails>();
        var items = new List<ProtectedObjectVersionListRecord>();
        foreach (var guid in task.Options.IncludeInRestore.Distinct())
        {
            var included = await CloudRestService.GetProtectedObjectWithPathAsync(guid, task.Options.PointInTime, token);
            var parent = IsTopContainer(included) ? null : await CloudRestService.GetProtectedObjectWithPathAsync(included.ParentGuid, null, token);
            if (included.Type == ContainerType.Value)
            {
                containersToRestore.AddRange(await GetContainerTreeAsync(included, task.Options.Deleted, token).ToListAsync(token));
            }
            else
            {
                items.Add(new ProtectedObjectVersionListRecord(included, parent));
            }

            while (parent != null && parentContainers.TryAdd(parent.Guid, parent))
            {
                parent = IsTopContainer(parent) ? null : await CloudRestService.GetProtectedObjectWithPathAsync(parent.ParentGuid, null, token);
            }
        }

        containersToRestore = containersToRestore.DistinctBy(c => c.Guid).ToList();
        var sourceContainers = containersToRestore.Concat(parentContainers.Values).DistinctBy(c => c.Guid)
            .OrderBy(c => c.Path.Count(separator => separator == '/')).ToList();
        FeatureHelper.SetProgress(task, totalDirectories: sourceContainers.Count(c => !IsFeatureContainer(c)));

        var entryPoint = await RestorePathAsync(task, task.Options.Path, token);
        var restoredSourceContainers = await RestoreSourceContainersAsync(task, entryPoint, sourceContainers, additionalData)
            .ToDictionaryAsync(kvp => kvp.Key, kvp => kvp.Value, cancellationToken: token);

        if (items.Count > 0)
        {
            FeatureHelper.SetProgress(task, totalObjects: items.Count);
            await RestoreItemsAsync(task, items, entryPoint, restoredSourceContainers, null, additionalData);
        }

        foreach (var container in containersToRestore)
        {
            var children = await CloudRestService
                .GetProtectedObjectsChildrenAsync(container.Guid, task.Options.Deleted, FilterObjects.ExcludeFolders, token)
                .Select(child => new ProtectedObjectVersionListRecord(child, container))
                .ToListAsync(token);
            if (children.Count == 0)
            {
                continue;
            }

            FeatureHelper.SetProgress(task, totalObjects: children.Count);
            await RestoreItemsAsync(task, children, entryPoint, restoredSourceContainers,
                restoredSourceContainers.GetValueOrDefault(container.Guid), additionalData);
        }

        Logger.Information("Restored {Restored} and skipped {Skipped} of {Processed} {ItemType}",
            _successItemsCount.Current, _totalSkippedItemsCount.Current, _totalProcessedItemsCount.Current, ItemType.Value);
        FeatureHelper.SetTaskSummary(task);
    }

    /// <summary>
    /// A container at the destination for each source container, parents before their children: the
    /// feature's top container is the entry point (none without one), the others are found by name in
    /// their parent's container or made there. A container that could not be restored is left out,
    /// and so is everything below it. Restored in place, the server keeps the id of a container made anew.
    /// </summary>
    internal virtual async IAsyncEnumerable<KeyValuePair<string, TContainer>> RestoreSourceContainersAsync(IUserCloudTask task,
        TContainer entryPoint, List<ProtectedObjectDetails> sourceContainers, Dictionary<string, object> additionalData = null)
    {
        var restored = new Dictionary<string, TContainer>();
        foreach (var container in sourceContainers)
        {
            if (IsFeatureContainer(container))
            {
                if (entryPoint != null)
                {
                    restored[container.Guid] = entryPoint;
                    yield return new KeyValuePair<string, TContainer>(container.Guid, entryPoint);
                }

                continue;
            }

            var parentSource = sourceContainers.FirstOrDefault(c => c.Guid == container.ParentGuid);
            var parent = entryPoint;
            if (parentSource != null && !IsFeatureContainer(parentSource) && !restored.TryGetValue(parentSource.Guid, out parent))
            {
                // Its parent could not be restored: it is left out, and so is everything below it.
                continue;
            }

            TContainer destination;
            try
            {
                var (found, existed) = await FindOrCreateContainerAsync(parent, container.Name, task.CancellationSource.Token);
                destination = found;
                FeatureHelper.SetProgress(task, diagnosticsCounter: existed ? new Counter(skippedDirectories: 1) : new Counter(successfulDirectories: 1));
                // Restored in place, a container made anew is known by its new id from now on.
                if (entryPoint == null && string.IsNullOrEmpty(task.Options.DestinationExternalSourceId)
                    && destination.Id != (container.NewExternalSourceId ?? container.ExternalSourceId))
                {
                    await FeatureHelper.UpdateContainerAsync(task, container.Guid,
                        new ProtectedObjectsPatchRequest { NewExternalSourceId = destination.Id }, container.Path);
                }
            }
            catch (Exception e) when (!TaskStateHandler.ShouldInterruptTask(e))
            {
                Logger.ErrorWithSource(e, "Could not restore the container '{Name}'", nameof(RestoreFeatureBase<TContainer, TItem>),
                    nameof(RestoreSourceContainersAsync), container.Name);
                ErrorHandler.SetError(container.Guid, e);
                continue;
            }

            restored[container.Guid] = destination;
            yield return new KeyValuePair<string, TContainer>(container.Guid, destination);
        }
    }

    /// <summary>
    /// The container at the task's path ("a/b": a in the destination's root, b in a), found or made;
    /// null when the task names no path.
    /// </summary>
    private async Task<TContainer> RestorePathAsync(IUserCloudTask task, string path, CancellationToken token)
    {
        TContainer current = null;
        foreach (var name in (path ?? string.Empty).Split('/', '\\').Where(n => n.Length > 0))
        {
            (current, _) = await FindOrCreateContainerAsync(current, name, token);
        }

        return current;
    }

    private async Task<(TContainer container, bool existed)> FindOrCreateContainerAsync(TContainer parent, string name, CancellationToken token)
    {
        await foreach (var child in _providerBase.GetChildrenAsync(DestinationAccount.Id, parent?.Id, null, token))
        {
            if (string.Equals(NameOf(child), name, StringComparison.OrdinalIgnoreCase))
            {
                return (child, true);
            }
        }

        return (await _providerBase.CreateAsync(DestinationAccount.Id, parent?.Id, name, null, token), false);
    }

    /// <summary>
    /// The name of a container at the destination (a drive item has one only when it is a folder).
    /// </summary>
    private static string NameOf(TContainer container) => container switch
    {
        DriveItem { Folder: not null } folder => folder.Name,
        MailFolder folder => folder.DisplayName,
        Calendar calendar => calendar.Name,
        _ => null
    };

    /// <summary>
    /// The container and every container below it, parents first, each with its Path (the names of
    /// its ancestors, e.g. "/office365/onedrive/Documents").
    /// </summary>
    private async IAsyncEnumerable<ProtectedObjectDetails> GetContainerTreeAsync(ProtectedObjectDetails container, bool deleted,
        [EnumeratorCancellation] CancellationToken token)
    {
        var parents = new Queue<ProtectedObjectDetails>();
        parents.Enqueue(container);
        while (parents.TryDequeue(out var current))
        {
            yield return current;
            await foreach (var child in CloudRestService.GetProtectedObjectsChildrenAsync(current.Guid, deleted, FilterObjects.Containers, token))
            {
                child.Path ??= $"{current.Path.TrimEnd('/')}/{current.Name}";
                parents.Enqueue(child);
            }
        }
    }

    /// <summary>
    /// The destination's items by the id of the item each was restored from (the "OriginalId" of
    /// its JalveBex extension) and by their own id, both in the EWS form the backup keeps; an item
    /// of the backup found in either is in the destination already.
    /// </summary>
    protected static (Dictionary<string, T> ByOriginalId, Dictionary<string, T> ById) PrepareIdMappings<T>(IEnumerable<T> metadata,
        Func<T, IEnumerable<Extension>> extensions) where T : Entity
    {
        var byOriginalId = new Dictionary<string, T>();
        var byId = new Dictionary<string, T>();
        foreach (var item in metadata)
        {
            byId[EwsConverter.ConvertToEwsIdFormat(item.Id)] = item;
            var originalId = extensions(item)?.Select(e => e.AdditionalData != null && e.AdditionalData.TryGetValue("OriginalId", out var id) ? id?.ToString() : null)
                .FirstOrDefault(id => !string.IsNullOrEmpty(id));
            if (originalId != null)
            {
                byOriginalId[originalId] = item;
            }
        }

        return (byOriginalId, byId);
    }

    /// <summary>
    /// An item put back in its own place (no path, the same account) is known by its new id from
    /// then on.
    /// </summary>
    protected async Task UpdateObjectNewExternalSourceId(TContainer entryPoint, string newExternalSourceId, string protectedObjectGuid, ICloudTask task)
    {
        if (entryPoint == null && string.IsNullOrEmpty(task.Options.DestinationExternalSourceId))
        {
            await CloudRestService.UpdateProtectedObjectAsync(protectedObjectGuid,
                new ProtectedObjectsPatchRequest { NewExternalSourceId = newExternalSourceId }, task.CancellationSource.Token);
        }
    }

    /// <summary>
    /// The message of the staged MIME.
    /// </summary>
    protected static MimeKit.MimeMessage UnboxMimeMessage(byte[] data)
    {
        using var stream = new MemoryStream(data);
        return MimeKit.MimeMessage.Load(stream);
    }

    /// <summary>
    /// The feature's top container ("/office365" + the feature's name), which stands for the destination itself.
    /// </summary>
    private bool IsFeatureContainer(ProtectedObjectDetails container) =>
        container.Name == FeatureName.Value && container.Path?.TrimEnd('/') == $"/{CloudName.Value}";

    /// <summary>
    /// The feature's top container, or a container with no container above it.
    /// </summary>
    private bool IsTopContainer(ProtectedObjectDetails container) =>
        IsFeatureContainer(container) || string.IsNullOrEmpty(container.Path?.Trim('/'));
}

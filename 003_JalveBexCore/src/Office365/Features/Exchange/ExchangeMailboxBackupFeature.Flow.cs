using System.Collections.Concurrent;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Collections;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.FeatureToggles;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Converters;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using Configuration = JalveBex.Core.DTO.Configuration;
using EmailMetadata = JalveBex.Core.Office365.DTO.SelridorRest.EmailMetadata;
using ProtectedObjectType = JalveBex.Core.Cloud.Models.ProtectedObjectType;
using User = Microsoft.Graph.User;

namespace JalveBex.Core.Office365.Features.Exchange;

/// <summary>
/// The run of the mailbox backup and the steps of it that no other part of the class holds: the
/// mailbox's top container, the folders' changes made on the server, and how the messages of each
/// folder go through the metadata, staging and confirmation steps.
/// </summary>
internal partial class ExchangeMailboxBackupFeature
{
    private readonly IPublicCloudRestService _cloudRestService;
    private readonly IProviderBase<MailFolder> _mailFolderProvider;
    private readonly IMessageProvider _messageProvider;
    private readonly User _sourceAccount;
    private readonly IEWSProviderLegacy _ewsProviderLegacy;
    private readonly IFeatureToggleManager _featureToggleManager;
    private readonly IExchangeOnlineImportExportProvider _exchangeGraphProvider;

    /// <summary>
    /// Messages deleted in this run that had no record on the server.
    /// </summary>
    private readonly LockingList<string> _deletedItems = new();

    public ExchangeMailboxBackupFeature(ILogger logger, IPublicCloudRestService cloudRestService, IProviderBase<MailFolder> providerBase,
        IMessageProvider messageProvider, FeatureHelper featureHelper, User sourceAccount, IStageProvider stageProvider,
        ErrorHandler errorHandler, Configuration configuration, TransferTimeHandler transferTimeHandler,
        IEWSProviderLegacy ewsProviderLegacy, IFeatureToggleManager featureToggleManager,
        IExchangeOnlineImportExportProvider exchangeGraphProvider)
        : base(logger, featureHelper, providerBase, cloudRestService, errorHandler, configuration, transferTimeHandler, stageProvider)
    {
        _cloudRestService = cloudRestService;
        _mailFolderProvider = providerBase;
        _messageProvider = messageProvider;
        _sourceAccount = sourceAccount;
        _ewsProviderLegacy = ewsProviderLegacy;
        _featureToggleManager = featureToggleManager;
        _exchangeGraphProvider = exchangeGraphProvider;
        FeatureName = "mailbox";
        ItemType = ProtectedObjectType.EMAIL;
    }

    /// <summary>
    /// The task's additional property BACKUP_DELETED_ITEMS_FOLDER ("true" or "false"): whether the
    /// Deleted Items folder is backed up like the others.
    /// </summary>
    private bool BackupDeletedItemsFolder { get; set; }

    /// <summary>
    /// The mailbox's top container (the folder root), then the folders' changes since the last run
    /// made on the server, then the messages of every live folder: the changes since that folder's
    /// last run, with the messages earlier runs could not back up.
    /// </summary>
    public override async Task StartFlow(ICloudTask task)
    {
        var cancellationToken = task.CancellationSource.Token;
        if (task.AdditionalProperties.TryGetValue(Selridor.Enum.AdditionalProperties.BACKUP_DELETED_ITEMS_FOLDER, out var flag))
        {
            BackupDeletedItemsFolder = bool.Parse((string)flag);
        }

        var rootId = EwsConverter.ConvertToEwsIdFormat(await _mailFolderProvider.GetRootIdAsync(_sourceAccount.Id, null, cancellationToken));
        var root = await RestoreContainerAsync(task, FeatureName, rootId);
        WorkingContainers = new LockingList<ProtectedObjectDetails>(
            await GetSynchronizedContainersAsync(root, cancellationToken).ToListAsync(cancellationToken));

        var containers = await SynchronizeTreeContainersStructureAsync(task, WorkingContainers.ToList(), _sourceAccount,
            GetGlobalSynchronizationTokenOrEmpty()).ToListAsync(cancellationToken);

        await BackupContainersAsync(task, containers.Where(c => !c.Deleted).ToList(), _sourceAccount);
    }

    /// <summary>
    /// The messages of the folder that earlier runs could not back up.
    /// </summary>
    public override ConcurrentDictionary<string, MessageItem> FilterUnprotectedItemsToBackup(User sourceAccount, ProtectedObjectDetails container)
    {
        return new ConcurrentDictionary<string, MessageItem>(UnprotectedItems.Where(item =>
            container == null || item.Value.ParentFolderId == container.ExternalSourceId));
    }

    protected override Flow<(ProtectedObjectDetails containerDetails, MessageItem source), (ProtectedObjectDetails container, MessageItem driveItem,
        Office365ChangeType changeType, bool contentIsUploaded, bool metadataIsUploaded, Exception exception), NotUsed> BackupItemsFlow(ICloudTask task, User sourceAccount)
    {
        return Flow.Create<(ProtectedObjectDetails, MessageItem)>()
            .Via(DecorateMessageFlow(task))
            .Via(ExecuteActionOnItem(task, sourceAccount))
            .Select(result => ((ProtectedObjectDetails, MessageItem, Office365ChangeType, bool, bool, Exception))result);
    }

    /// <summary>
    /// A stored message is backed up; a deleted one whose record was removed (or that had none) and
    /// a skipped one count as skipped; anything else failed and is taken again by the next run.
    /// </summary>
    protected override Flow<(ProtectedObjectDetails container, MessageItem driveItem, Office365ChangeType changeType,
        bool contentIsUploaded, bool metadataIsUploaded, Exception exception), (ProtectedObjectDetails container, MessageItem driveItem,
        Office365ChangeType changeType, bool contentIsUploaded, bool skipContainerDeleteCompletion), NotUsed> ExceptionFlow()
    {
        return Flow.Create<(ProtectedObjectDetails container, MessageItem driveItem, Office365ChangeType changeType,
                bool contentIsUploaded, bool metadataIsUploaded, Exception exception)>()
            .Select(current => current.changeType == Office365ChangeType.Delete
                ? (current.container, current.driveItem, current.changeType, false, current.contentIsUploaded)
                : (current.container, current.driveItem, current.changeType,
                    current.contentIsUploaded && !current.metadataIsUploaded, current.metadataIsUploaded));
    }

    #region Folders

    /// <summary>
    /// Each folder's change with the action it takes on the stored containers; the Deleted Items
    /// folder and the folders below it are skipped unless the task backs them up. A folder is
    /// looked at only when the one before it was acted on, so a new folder's parent is already
    /// there.
    /// </summary>
    private Flow<FolderChangeAdditionalData, (FolderAdditionalData folder, Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> change), NotUsed>
        AddActionToMailFolder(ICloudTask task, ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers, string deletedItemsFolderId)
    {
        var foldersInDeletedItems = new HashSet<string>();
        return Flow.Create<FolderChangeAdditionalData>()
            .Where(folder =>
            {
                if (FilterFoldersWithoutDeletedItems(deletedItemsFolderId, foldersInDeletedItems, folder))
                {
                    return true;
                }

                _featureHelper.SetProgress(task, diagnosticsCounter: new Counter(skippedDirectories: 1));
                return false;
            })
            .Select(folder => ConvertToOffice365ChangeDictionary(task, [folder], targetContainers)[folder.Id]);
    }

    /// <summary>
    /// Makes the folder's change on the server: a new container, a removed one (with the folders
    /// below it), one moved or renamed (made again in its new place with the folders below it), one
    /// restored. A failure is logged and the folder's result is false.
    /// </summary>
    private Flow<(FolderAdditionalData folder, Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> change), (FolderAdditionalData folder, Office365ChangeType changeType, bool success), NotUsed>
        ExecuteActionOnMailFolder(ICloudTask task, ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers)
    {
        return Flow.Create<(FolderAdditionalData folder, Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> change)>()
            .SelectAsync(1, async current =>
            {
                var (folder, change) = current;
                try
                {
                    bool backedUp;
                    switch (change.ChangeType)
                    {
                        case Office365ChangeType.Add:
                            var newContainer = await CreateContainerAsync(task, change.Container, folder.DisplayName,
                                                   DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), folder.Id)
                                               ?? throw new InvalidOperationException($"Can't create container with externalId: '{folder.Id}'");
                            targetContainers[newContainer.Guid] = newContainer;
                            backedUp = true;
                            break;
                        case Office365ChangeType.None:
                            backedUp = true;
                            break;
                        case Office365ChangeType.Rename:
                            backedUp = await MoveOrRenameContainerAsync(task, targetContainers, change.Item.Guid, newName: folder.DisplayName);
                            break;
                        case Office365ChangeType.Move:
                            backedUp = await MoveOrRenameContainerAsync(task, targetContainers, change.Item.Guid, change.Container);
                            break;
                        case Office365ChangeType.Rename | Office365ChangeType.Move:
                            backedUp = await MoveOrRenameContainerAsync(task, targetContainers, change.Item.Guid, change.Container, folder.DisplayName);
                            break;
                        case Office365ChangeType.Update:
                        case Office365ChangeType.Undelete:
                        case Office365ChangeType.Update | Office365ChangeType.Undelete:
                            backedUp = await UpdateContainerAsync(task, targetContainers, change.Item.Guid, false, folder.Id);
                            break;
                        case Office365ChangeType.Delete:
                            backedUp = true;
                            foreach (var container in change.Items ?? [change.Item])
                            {
                                backedUp &= await RemoveContainerAsync(task, container, task.CancellationSource.Token);
                                MarkContainerDeleted(container.Guid, targetContainers);
                            }

                            break;
                        default:
                            throw new NotImplementedException($"Action {change.ChangeType} is not implemented yet");
                    }

                    if (!backedUp && change.Item is { Guid.Length: > 0 } item && targetContainers.TryGetValue(item.Guid, out var pending))
                    {
                        pending.PendingOperation = change.ChangeType;
                    }

                    return (folder, change.ChangeType, backedUp);
                }
                catch (Exception e) when (!TaskStateHandler.ShouldInterruptTask(e))
                {
                    Logger.ErrorWithSource(e, "has thrown an exception.\nContainers: {@containers}\nData: {@data}",
                        nameof(ExchangeMailboxBackupFeature), nameof(ExecuteActionOnMailFolder), targetContainers, current);
                    ErrorHandler.SetError(folder.Id, e);
                    return (folder, change.ChangeType, false);
                }
            });
    }

    /// <summary>
    /// Counts each folder as done or not; a folder whose change failed is logged.
    /// </summary>
    private Sink<(FolderAdditionalData folder, Office365ChangeType changeType, bool success), Task<Done>> BackupMailFolderSink(ICloudTask task)
    {
        return Sink.ForEach<(FolderAdditionalData folder, Office365ChangeType changeType, bool success)>(current =>
        {
            if (current.success)
            {
                Logger.Information("{@containerType} '{@cloudContainerId}', action '{@action}', status 'succeeded'",
                    ContainerType, current.folder.Id, current.changeType);
                _featureHelper.SetProgress(task, diagnosticsCounter: new Counter(successfulDirectories: 1));
            }
            else
            {
                Logger.Error("{@containerType} '{@cloudContainerId}', action '{@action}', status 'failed'",
                    ContainerType, current.folder.Id, current.changeType);
            }
        });
    }

    /// <summary>
    /// Marks the container and the folders below it deleted.
    /// </summary>
    private static void MarkContainerDeleted(string itemGuid, IDictionary<string, ProtectedObjectDetails> containers)
    {
        containers[itemGuid].Deleted = true;
        foreach (var item in containers.Values.Where(w => w.ParentGuid == itemGuid && !w.Deleted).ToList())
        {
            MarkContainerDeleted(item.Guid, containers);
        }
    }

    /// <summary>
    /// Removes the container and makes it again under its new parent (the old one when only
    /// renamed) with its new name (the old one when only moved), with the live folders below it,
    /// parents first; false when one of them could not be made again.
    /// </summary>
    private async Task<bool> MoveOrRenameContainerAsync(ICloudTask task, ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers,
        string containerGuid, ProtectedObjectDetails newParent = null, string newName = null)
    {
        var container = targetContainers[containerGuid];
        var path = $"{container.Path}/{container.Name}";
        var items = targetContainers.Values
            .Where(item => !item.Deleted && (item.Path == path || item.Path.StartsWith(path + "/", StringComparison.Ordinal)))
            .OrderBy(item => item.Path.Count(c => c == '/'))
            .ThenBy(item => item.Name)
            .ToList();

        if (!await RemoveContainerAsync(task, container, task.CancellationSource.Token))
        {
            return false;
        }

        container.Deleted = true;
        items.ForEach(item => item.Deleted = true);

        newParent ??= targetContainers[container.ParentGuid];
        var created = await CreateContainerAsync(task, newParent, newName ?? container.Name,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), container.ExternalSourceId);
        if (created == null)
        {
            return false;
        }

        var newContainers = new Dictionary<string, ProtectedObjectDetails> { [container.Guid] = created };
        foreach (var item in items)
        {
            var made = await CreateContainerAsync(task, newContainers[item.ParentGuid], item.Name,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), item.ExternalSourceId);
            if (made == null)
            {
                break;
            }

            newContainers[item.Guid] = made;
        }

        foreach (var made in newContainers.Values)
        {
            targetContainers[made.Guid] = made;
        }

        return newContainers.Count == items.Count + 1;
    }

    #endregion

    #region Messages

    /// <summary>
    /// The metadata of each batch of messages, sent in one call (<see cref="SendMetadataFiles(IEnumerable{ValueTuple{ProtectedObjectDetails, MessageItem, Office365ChangeType, string}}, Func{ValueTuple{ProtectedObjectDetails, MessageItem, Office365ChangeType, string}, ValueTuple{ProtectedObjectDetails, MessageItem, Office365ChangeType, string, FileMetadataResponse, bool, Exception}}, CancellationToken)"/>);
    /// the older copies of a message sent twice in a batch go on as skipped.
    /// </summary>
    private Flow<IEnumerable<(ProtectedObjectDetails, MessageItem, Office365ChangeType, string)>,
        List<(ProtectedObjectDetails, MessageItem, Office365ChangeType, string, FileMetadataResponse, bool, Exception)>, NotUsed> SendMetadataFiles(
        CancellationToken cancellationToken)
    {
        return Flow.Create<IEnumerable<(ProtectedObjectDetails, MessageItem, Office365ChangeType, string)>>()
            .SelectAsync(1, batch => SendMetadataFiles(batch,
                duplicate => (duplicate.Item1, duplicate.Item2, duplicate.Item3, duplicate.Item4, null, true, null), cancellationToken));
    }

    /// <summary>
    /// The content (MIME) of each batch of messages, staged under the version the server gave it.
    /// </summary>
    private Flow<IEnumerable<(ProtectedObjectDetails, MessageItem, Office365ChangeType, string, FileMetadataResponse, bool, Exception, bool)>,
        IReadOnlyCollection<StageObject<MessageItem>>, NotUsed> SaveFilesToFileSystem(ICloudTask task, User sourceAccount)
    {
        return Flow.Create<IEnumerable<(ProtectedObjectDetails, MessageItem, Office365ChangeType, string, FileMetadataResponse, bool, Exception, bool)>>()
            .SelectAsync(1, batch => SaveFilesToFileSystem(task, batch.ToList()));
    }

    /// <summary>
    /// What the server keeps of a message to show it and restore it.
    /// </summary>
    private static EmailMetadata CreateMetadata(MessageItem message)
    {
        return new EmailMetadata
        {
            Date = new DateTimeOffset((message.DateTimeSent ?? message.LastModifiedTime).ToUniversalTime()).ToUnixTimeMilliseconds(),
            ReceiveSentDateTime = message.SentReceivedTimeOrDefault(),
            From = message.From,
            To = message.To ?? new List<string>(),
            Cc = message.Cc ?? new List<string>(),
            Bcc = message.Bcc ?? new List<string>(),
            Subject = message.Subject,
            HasAttachment = message.HasAttachments,
            Calendar = new EmailMetadata.EmailCalendar { Method = message.CalendarMethod ?? string.Empty }
        };
    }

    #endregion
}

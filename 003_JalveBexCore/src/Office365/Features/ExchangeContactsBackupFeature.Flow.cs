using System.Collections.Concurrent;
using System.Text;
using Akka;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Collections;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Converters;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Mappers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using FileMetadataRequest = JalveBex.Core.Selridor.DTO.Request.FileMetadataRequest;
using User = Microsoft.Graph.User;

namespace JalveBex.Core.Office365.Features;

/// <summary>
/// The run of the contacts backup on the main line and the steps the other part of the class
/// (.8, the containers of the contact folders) does not hold: the contacts of each folder, the
/// changes since that folder's last run with the contacts earlier runs could not back up, each
/// staged as a vCard with its fields as metadata; a removed contact's record is deleted.
/// </summary>
public partial class ExchangeContactsBackupFeature : IBackupTask
{
    private readonly IPublicCloudRestService _cloudRestService;
    private readonly IContactProvider _contactProvider;
    private readonly IProviderBase<ContactFolder> _providerBase;
    private readonly User _sourceAccount;

    public ExchangeContactsBackupFeature(ILogger logger, IPublicCloudRestService cloudRestService, IContactProvider contactProvider,
        IProviderBase<ContactFolder> providerBase, FeatureHelper featureHelper, User sourceAccount, IStageProvider stageProvider,
        ErrorHandler errorHandler, Configuration configuration, TransferTimeHandler transferTimeHandler)
        : base(logger, featureHelper, providerBase, cloudRestService, errorHandler, configuration, transferTimeHandler, stageProvider)
    {
        _cloudRestService = cloudRestService;
        _contactProvider = contactProvider;
        _providerBase = providerBase;
        _sourceAccount = sourceAccount;
        FeatureName = "contacts";
        ItemType = ProtectedObjectType.CONTACT_V2;
    }

    /// <summary>
    /// The feature's top container (for the parent of the default contact folder), the containers
    /// of the folders changed since the last run (<see cref="SynchronizeFlatContainersStructure"/>),
    /// then the contacts of every live folder.
    /// </summary>
    public override async Task StartFlow(ICloudTask task)
    {
        var cancellationToken = task.CancellationSource.Token;
        var rootId = await _providerBase.GetRootIdAsync(_sourceAccount.Id, null, cancellationToken);
        var root = await RestoreContainerAsync(task, FeatureName, rootId);
        WorkingContainers = new LockingList<ProtectedObjectDetails>(
            await GetSynchronizedContainersAsync(root, cancellationToken).ToListAsync(cancellationToken));

        var containers = await SynchronizeFlatContainersStructure(task, WorkingContainers.ToList(), _sourceAccount,
            GetGlobalSynchronizationTokenOrEmpty()).ToListAsync(cancellationToken);

        // The top container stands for the mailbox, not for a contact folder.
        await BackupContainersAsync(task, containers.Where(c => !c.Deleted && c.Guid != root.Guid).DistinctBy(c => c.Guid).ToList(),
            _sourceAccount);
    }

    /// <summary>
    /// Keeps a contact when it has no parent folder or its parent folder is the container being
    /// protected. A null, empty or whitespace ParentFolderId counts as having no folder, so those
    /// contacts go with every container.
    /// </summary>
    public override ConcurrentDictionary<string, Contact> FilterUnprotectedItemsToBackup(User sourceAccount, ProtectedObjectDetails container)
    {
        return new ConcurrentDictionary<string, Contact>(UnprotectedItems
            .Where(ui => string.IsNullOrWhiteSpace(ui.Value.ParentFolderId) || ui.Value.ParentFolderId == container?.ExternalSourceId));
    }

    /// <summary>
    /// The contacts earlier runs could not back up, then the folder's changes since its token; the
    /// folder's new token is kept. Of two entries of one contact the change wins.
    /// </summary>
    protected override Flow<ProtectedObjectDetails, (ProtectedObjectDetails container, Contact driveItem), NotUsed>
        GetItemsFlow(ICloudTask task, User sourceAccount)
    {
        return Flow.Create<ProtectedObjectDetails>()
            .SelectAsync(1, async container =>
            {
                try
                {
                    var unprotectedItemsForContainer = FilterUnprotectedItemsToBackup(sourceAccount, container);
                    var changes = await _contactProvider.GetIncrementalChangesAsync(sourceAccount.Id, container.ExternalSourceId, null,
                        GetLocalSynchronizationTokenOrEmpty(container.ExternalSourceId), task.CancellationSource.Token).ToListAsync();
                    TrySetLocalSynchronizationToken(container.ExternalSourceId, _contactProvider.SynchronizationToken);
                    _containersInformation.SetRead(container);

                    return unprotectedItemsForContainer.Values.Concat(changes)
                        .GroupBy(contact => contact.Id).Select(contacts => (container, contacts.Last())).ToList();
                }
                catch (Exception exception) when (!TaskStateHandler.ShouldInterruptTask(exception))
                {
                    Logger.ErrorWithSource(exception, "has thrown an exception", nameof(ExchangeContactsBackupFeature), nameof(GetItemsFlow));
                    ErrorHandler.SetError(container.ExternalSourceId, exception);
                    return new List<(ProtectedObjectDetails, Contact)>();
                }
            })
            .SelectMany(items => items);
    }

    /// <summary>
    /// Batches of at most 25 contacts (or what comes within 5 seconds): their metadata in one call,
    /// each staged, then confirmed in one call.
    /// </summary>
    protected override Flow<(ProtectedObjectDetails containerDetails, Contact source), (ProtectedObjectDetails container, Contact driveItem,
        Office365ChangeType changeType, bool contentIsUploaded, bool metadataIsUploaded, Exception exception), NotUsed>
        BackupItemsFlow(ICloudTask task, User sourceAccount)
    {
        return Flow.Create<(ProtectedObjectDetails containerDetails, Contact source)>()
            .GroupedWithin(25, TimeSpan.FromSeconds(5))
            .SelectAsync(1, batch => StageContactsAsync(task, batch.ToList()))
            .Via(SendConfirmationSavedFiles<Contact>(task.CancellationSource.Token))
            .SelectMany(results => results)
            .Select(r => (r.Item1, r.Item2, r.Item3, r.Item5, r.Item6, r.Item7));
    }

    /// <summary>
    /// A contact whose record could not be deleted, or that was skipped, is not backed up.
    /// </summary>
    protected override Flow<(ProtectedObjectDetails container, Contact driveItem, Office365ChangeType changeType, bool contentIsUploaded,
        bool metadataIsUploaded, Exception exception), (ProtectedObjectDetails container, Contact driveItem, Office365ChangeType changeType,
        bool contentIsUploaded, bool skipContainerDeleteCompletion), NotUsed> ExceptionFlow()
    {
        return Flow.Create<(ProtectedObjectDetails container, Contact driveItem, Office365ChangeType changeType, bool contentIsUploaded,
                bool metadataIsUploaded, Exception exception)>()
            .Select(r => (r.container, r.driveItem, r.changeType, r.contentIsUploaded, r.metadataIsUploaded));
    }

    /// <summary>
    /// A removed contact's last live record is deleted (nothing to do without one); the others get
    /// their metadata (one call for the batch) and their vCard staged as the new version.
    /// </summary>
    private async Task<IEnumerable<StageObject<Contact>>> StageContactsAsync(ICloudTask task, List<(ProtectedObjectDetails Container, Contact Contact)> batch)
    {
        var token = task.CancellationSource.Token;
        var results = new List<StageObject<Contact>>();
        foreach (var (container, contact) in batch.Where(b => b.Contact.IsRemoved()))
        {
            try
            {
                var lastVersion = (await _cloudRestService.GetProtectedObjectsByExternalIdAsync(contact.Id, token)).LastOrDefault(r => !r.Deleted);
                var deleted = lastVersion == null || await _cloudRestService.DeleteProtectedObjectAsync(lastVersion.Guid, token);
                results.Add(new StageObject<Contact>(container, contact, Office365ChangeType.Delete, lastVersion, contact.Id, deleted,
                    string.Empty, string.Empty, false));
            }
            catch (Exception exception) when (!TaskStateHandler.ShouldInterruptTask(exception))
            {
                Logger.ErrorWithSource(exception, "has thrown an exception", nameof(ExchangeContactsBackupFeature), nameof(StageContactsAsync));
                ErrorHandler.SetError(contact.Id, exception);
                results.Add(new StageObject<Contact>(container, contact, Office365ChangeType.Delete, null, contact.Id, false,
                    string.Empty, string.Empty, false, exception));
            }
        }

        var toSend = batch.Where(b => !b.Contact.IsRemoved()).ToDictionary(b => b.Contact.Id);
        if (toSend.Count == 0)
        {
            return results;
        }

        try
        {
            var requests = toSend.Values.Select(b => new FileMetadataRequest(b.Contact.Id,
                $"{b.Contact.DisplayName ?? b.Contact.Id}.{ContactConverter.Extension}", b.Container.Guid, ItemType, null,
                (b.Contact.LastModifiedDateTime ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds(), metadata: b.Contact.Map(null))).ToList();
            await foreach (var response in _cloudRestService.SendMetadataFilesAsync(requests, token))
            {
                if (response.ExternalSourceId != null && toSend.Remove(response.ExternalSourceId, out var sent))
                {
                    results.Add(await SaveVcardAsync(task, sent.Container, sent.Contact, response));
                }
            }
        }
        catch (Exception exception) when (!TaskStateHandler.ShouldInterruptTask(exception))
        {
            Logger.ErrorWithSource(exception, "has thrown an exception", nameof(ExchangeContactsBackupFeature), nameof(StageContactsAsync));
            foreach (var (container, contact) in toSend.Values)
            {
                ErrorHandler.SetError(contact.Id, new CannotCreateMetadataException(exception));
            }
        }

        // Contacts the server gave no answer for are not backed up.
        results.AddRange(toSend.Values.Select(b => new StageObject<Contact>(b.Container, b.Contact, Office365ChangeType.Update, null,
            b.Contact.Id, false, string.Empty, string.Empty, false)));
        return results;
    }

    private async Task<StageObject<Contact>> SaveVcardAsync(ICloudTask task, ProtectedObjectDetails container, Contact contact,
        FileMetadataResponse response)
    {
        if (!response.IsValid)
        {
            return new StageObject<Contact>(container, contact, Office365ChangeType.Update, null, contact.Id, false, string.Empty, string.Empty, false);
        }

        try
        {
            await using var stream = new MemoryStream(Encoding.UTF8.GetBytes(ContactConverter.SerializeToVcard(contact)));
            await StageProvider.SaveAsync(stream, response, task.CancellationSource.Token);
            _featureHelper.SetProgress(task, transferSize: stream.Length);
            return new StageObject<Contact>(container, contact, Office365ChangeType.Update, null, contact.Id, true,
                response.ProtectedObjectGuid, response.ProtectedObjectVersionGuid, false,
                StagingFile: StageProvider.GetStageFilename(response.ProtectedObjectGuid, response.ProtectedObjectVersionGuid));
        }
        catch (Exception exception) when (!TaskStateHandler.ShouldInterruptTask(exception))
        {
            Logger.ErrorWithSource(exception, "has thrown an exception", nameof(ExchangeContactsBackupFeature), nameof(SaveVcardAsync));
            ErrorHandler.SetError(contact.Id, exception);
            return new StageObject<Contact>(container, contact, Office365ChangeType.Update, null, contact.Id, false,
                response.ProtectedObjectGuid, response.ProtectedObjectVersionGuid, false, exception);
        }
    }
}

/*
 * Restores Exchange contact lists from stored snapshots through EWS. ExecuteTaskAsync chooses
 * which protected objects to restore and passes each one to RestoreContactListAsync. That method
 * looks the list up in the mailbox and skips it unless it is missing or overwrite is on. Otherwise
 * it rebuilds the list from the JSON that GetFileFromStorage reads from the stage provider. It
 * then stores the new EWS id back on the protected object, so a later run matches the restored
 * list instead of the old one.
 */
using System.Text;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using Newtonsoft.Json;
using ContactList = JalveBex.Core.Office365.DTO.Exchange.ContactList;

namespace JalveBex.Core.Office365.Features.Exchange;

public class ExchangeContactListsRestoreFeature
{
    private readonly IEWSProvider _ewsProvider;
    private readonly FeatureHelper _featureHelper;
    private readonly IPublicCloudRestService _cloudRestService;
    private readonly IStageProvider _stageProvider;

    public ExchangeContactListsRestoreFeature(IEWSProvider ewsProvider, FeatureHelper featureHelper,
        IPublicCloudRestService cloudRestService, IStageProvider stageProvider)
    {
        _ewsProvider = ewsProvider;
        _featureHelper = featureHelper;
        _stageProvider = stageProvider;
        _cloudRestService = cloudRestService;
    }

    public async Task ExecuteTaskAsync(ICloudTask cloudTask, CancellationToken token)
    {
        // Only the feature name is checked here; it is also appended to the container key passed
        // to RestoreContainerAsync.
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudTask.FeatureName);

        var deleted = _featureHelper.ShouldRestoreDeletedObjects(cloudTask);
        var (objectsToRestore, _) = await _featureHelper.PartitionIncludeObjectsInRestoreByTypeAsync(cloudTask);

        if (!objectsToRestore.Any())
        {
            return;
        }

        // Objects named "Contact list" are containers rather than lists, so they are dropped here;
        // if nothing remains, only the container was selected and the final branch restores its
        // children.
        var contactLists = objectsToRestore
            .Where(x => x.Value.Name != "Contact list")
            .Select(x => x.Value)
            .ToList();

        if (contactLists.Count != 0)
        {
            // A path that contains "Contact list" means at least one selected list sits under a
            // container, and then every selected list is restored as it is; otherwise a "Contact
            // list" container is first rebuilt from the first list.
            if (contactLists.Any(x => x.Path != null && x.Path.Contains("Contact list")))
            {
                foreach (var contactList in contactLists)
                {
                    await RestoreContactListAsync(cloudTask, contactList, token);
                }
            }
            else if (contactLists.FirstOrDefault() is not null)
            {
                var createdProtectedObject = await _featureHelper.RestoreContainerAsync(cloudTask, contactLists[0],
                    "Contact list", ProtectedObjectType.ContactList,
                    string.Concat(contactLists[0].Guid, ",", cloudTask.FeatureName));

                // The container's children are then fetched by the new container's Guid, so
                // contactLists is replaced by the restored children and the final total counts
                // them rather than the original selection.
                contactLists = await _cloudRestService
                    .GetProtectedObjectsChildrenAsync(createdProtectedObject.Guid, deleted, FilterObjects.Empty,
                        cloudTask.CancellationSource.Token)
                    .SelectAwait(async protectedObject =>
                        await RestoreContactListAsync(cloudTask, protectedObject, token))
                    .ToListAsync(token);
            }
        }
        else
        {
            contactLists = await _cloudRestService
                .GetProtectedObjectsChildrenAsync(objectsToRestore.First().Value.Guid, deleted, FilterObjects.Empty, token)
                .SelectAwait(async protectedObject =>
                    await RestoreContactListAsync(cloudTask, protectedObject, token))
                .ToListAsync(token);
        }

        // The total is the number of objects handed to RestoreContactListAsync, whatever each
        // result was, because that method returns its input even on failure or skip.
        _featureHelper.SetProgress(cloudTask, totalObjects: contactLists.Count);
    }

    private async Task<ProtectedObjectDetails> RestoreContactListAsync(ICloudTask cloudTask,
        ProtectedObjectDetails protectedObject, CancellationToken? token = null)
    {
        // The mailbox's current lists are fetched again on each call, so a list restored by an
        // earlier call is visible to the lookup in the next.
        var contactLists = await _ewsProvider.GetSynchronizeContactsListsAsync().ToListAsync();
        try
        {
            // NewExternalSourceId wins when set, because it holds the id written back by an
            // earlier restore; the original id is only the fallback.
            var externalSourceId = protectedObject.NewExternalSourceId ?? protectedObject.ExternalSourceId;
            var contactList = contactLists.FirstOrDefault(x => x.Id.UniqueId == externalSourceId);

            if (contactList is null || cloudTask.Options.Overwrite)
            {
                var contactListFromStorage = await GetFileFromStorage(protectedObject, token);
                // The existing list, or null when it is missing, goes to the provider with the
                // snapshot; an empty or whitespace id counts as a failure.
                var newExternalSourceId = _ewsProvider.RestoreContactsLists(protectedObject.Guid, contactListFromStorage, contactList);

                if (!string.IsNullOrWhiteSpace(newExternalSourceId))
                {
                    var protectedObjectUpdateRequest = new ProtectedObjectsPatchRequest()
                    {
                        NewExternalSourceId = newExternalSourceId
                    };
                    await _cloudRestService.UpdateProtectedObjectAsync(protectedObject.Guid,
                        protectedObjectUpdateRequest, cloudTask.CancellationSource.Token);
                    _featureHelper.SetProgress(cloudTask, diagnosticsCounter: new Counter(successfulObjects: 1));
                    _featureHelper.Logger.Debug("Item '{ProtectedObjectGuid}', action '{Restore}', status completed",
                        protectedObject.Guid, Office365ChangeType.Restore);
                }
                else
                {
                    // A failure here adds no counter to progress, unlike the success and skip
                    // branches.
                    _featureHelper.Logger.Error(
                        "Item '{ProtectedObjectGuid}', action '{Office365ChangeTypeRestore}', status failed",
                        protectedObject.Guid, Office365ChangeType.Restore);
                }
            }
            else
            {
                _featureHelper.SetProgress(cloudTask, diagnosticsCounter: new Counter(skippedObjects: 1));
                _featureHelper.Logger.Debug(
                    "Item '{ProtectedObjectGuid}', action '{Office365ChangeTypeRestore}', status skipped",
                    protectedObject.Guid, Office365ChangeType.Restore);
            }
        }
        catch (Exception exception) when (TaskStateHandler.ShouldInterruptTask(exception))
        {
            throw;
        }
        catch (Exception exception)
        {
            _featureHelper.Logger.Error(exception, "Could not restore the container '{ProtectedObjectName}'",
                protectedObject.Name);
            _featureHelper.ErrorHandler.SetError(protectedObject.Guid, exception);
        }

        return protectedObject;
    }

    private async Task<ContactList> GetFileFromStorage(ProtectedObjectDetails container,
        CancellationToken? cancellationToken = null)
    {
        try
        {
            // The stream is keyed by the container Guid and the Guid of its last version, so only
            // the latest snapshot is restored.
            await using var stream = await _stageProvider.GetReadStreamAsync(
                new GuidStreamParameters(container.Guid, container.LastVersion.Guid),
                cancellationToken ?? CancellationToken.None);
            await using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            byte[] blob = ms.ToArray();
            var settings = new JsonSerializerSettings() { MetadataPropertyHandling = MetadataPropertyHandling.Ignore };
            // A null result from deserialization becomes an InvalidOperationException, which the
            // caller records as an error for this object.
            return JsonConvert.DeserializeObject<ContactList>(
                       Encoding.Default.GetString(blob), settings) ??
                   throw new InvalidOperationException("Can't deserialize 'ContactList'");
        }
        finally
        {
            // This runs after the using declarations in the try block have disposed both streams,
            // and it runs even when reading or deserialization throws.
            _stageProvider.FinishWithStream(container.LastVersion.Guid);
        }
    }
}

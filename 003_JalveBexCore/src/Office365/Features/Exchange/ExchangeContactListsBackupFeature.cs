/*
 * Backs up a user's Exchange contact lists through EWS. BackupAsync makes sure the feature
 * container exists and is not marked deleted, then gets the "Contact list" directory under it. It
 * reads the contact lists, maps them to DTOs and wraps each one as a BackupItem. The base class's
 * BackupItemsAsync then calls CreateFileMetadata for each item. The task must have a non-blank
 * FeatureName and FeatureContainerGuid, otherwise it throws.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Mappers;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using FileMetadataRequest = JalveBex.Core.Selridor.DTO.Request.FileMetadataRequest;

namespace JalveBex.Core.Office365.Features.Exchange
{
    public class ExchangeContactListsBackupFeature : BackupFeatureBase, JalveBex.Core.Infrastructure.Feature.IBackupTask
    {
        private readonly IEWSProvider _ewsProvider;

        public ExchangeContactListsBackupFeature(IEWSProvider ewsProvider, FeatureHelper featureHelper, IStageProvider stageProvider, IPublicCloudRestService cloudRestService)
            : base(stageProvider, featureHelper, cloudRestService)
        {
            _ewsProvider = ewsProvider;
        }

        public async Task BackupAsync(ICloudTask cloudTask)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(cloudTask.FeatureName, nameof(cloudTask.FeatureName));

            var caseContainer = await RestoreContainerAsync(cloudTask, _restService, _featureHelper);
            // The directory's identifier is the container guid, a comma, then the feature name,
            // for example "g1,Contacts" for guid g1 and feature name Contacts.
            var directory = await _featureHelper.RestoreContainerAsync(cloudTask, caseContainer, "Contact list",
                ProtectedObjectType.eExchangeContactLists, caseContainer.Guid + ',' + cloudTask.FeatureName);
            // Each item is keyed by its Id and versioned by LastModifiedTime in Unix milliseconds,
            // so a time of 1970-01-01 00:00:01 UTC gives 1000.
            var contactLists = ContactListMapper.ToDto(await _ewsProvider.GetSynchronizeContactsListsAsync().ToListAsync())
                .Select(x => new BackupItem<ContactList>(x, a => a.Id, a => new DateTimeOffset(a.LastModifiedTime).ToUnixTimeMilliseconds())).ToList().AsReadOnly();

            // Items go to the base class together with the metadata factory and the
            // ExcludeFromRestore filter.
            await BackupItemsAsync(cloudTask, directory, "Contact list", ProtectedObjectType.eExchangeContactList, contactLists, CreateFileMetadata, FilterObjects.ExcludeFromRestore);
        }

        private async Task<ProtectedObjectDetails> RestoreContainerAsync(ICloudTask cloudTask, IProtectedObjects selridorRestService, FeatureHelper featureHelper)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(cloudTask.FeatureContainerGuid, nameof(cloudTask.FeatureContainerGuid));
            // If the lookup returns null, the call throws with the guid in the message instead of
            // carrying on.
            var container = await selridorRestService.GetProtectedObjectWithPathAsync(cloudTask.FeatureContainerGuid, null, cancellationToken: cloudTask.CancellationSource.Token)
                            ?? throw new InvalidOperationException("Can't get container with guid '" + cloudTask.FeatureContainerGuid + "'");

            if (container is not null && !container.Deleted)
            {
                return container;
            }

            // The patch only clears the deleted flag and carries over the existing
            // ExternalSourceId.
            var changedContainer = new ProtectedObjectsPatchRequest
            {
                Deleted = false,
                ExternalSourceId = container.ExternalSourceId
            };

            return await featureHelper.UpdateContainerAsync(cloudTask, container.Guid, changedContainer, container.Path);
        }

        protected FileMetadataRequest CreateFileMetadata(IExternalSource source, ProtectedObjectDetails container, ProtectedObjectType protectedObjectType)
        {
            // A null source also fails this test, and the message then shows an empty type name.
            if (source is not DetailsBackup<ContactList> details)
            {
                throw new InvalidOperationException($"Can't cast '{source?.GetType()}' to '{nameof(DetailsBackup<ContactList>)}'");
            }

            // The contacts are copied into a new collection, so the metadata does not share the
            // DTO's collection.
            var metadata = new ContactListMetadata
            {
                Items = [.. details.Item.Contacts.Select(s => s)],
            };

            return new FileMetadataRequest(details.Item.Id, details.Item.DisplayName, container.Guid, protectedObjectType, string.Empty,
                new DateTimeOffset(details.Item.LastModifiedTime).ToUnixTimeMilliseconds(), metadata: metadata);
        }
    }
}

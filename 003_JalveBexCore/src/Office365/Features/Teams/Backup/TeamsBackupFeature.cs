/*
 * Backs up Microsoft Teams entities and keeps their protected-object records in step with the
 * source, for derived features. The protected BackupItemsAsync diffs source items against existing
 * protected objects of one FileType. It deletes objects missing from the source, labels new items
 * Add and changed items Update, and processes them in pages of 25. Each page runs deletes first,
 * then requests metadata, stages the JSON-serialized item, stores it through the storage provider
 * and sends save confirmations. SynchronizeContainersAsync separately reconciles container
 * records: it removes, creates or patches them and returns the resulting container list. The
 * FileType property is shared state, set before the pages run and read while each page is
 * processed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Selridor.TaskDetails;
using JalveBex.Core.Office365.Cloud.Entries.Backup;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders;
using JalveBex.Core.Office365.TaskDetails;
using Microsoft.Graph;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Features.Teams.Backup
{
    /// <summary>
    /// Base for Teams backup features. Derived classes supply the metadata request through
    /// CreateFileMetadata and call BackupItemsAsync or SynchronizeContainersAsync with their own
    /// FileType and feature name.
    /// </summary>
    [SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
    public abstract class TeamsBackupFeature : TeamsFeature
    {
        /// <summary>
        /// The file type of the current backup run. The private BackupItemsAsync assigns it before
        /// the pages are enumerated; SendMetadataFiles passes it to CreateFileMetadata and the page
        /// logs print it. It is instance state, so one backup run's value stays in place until the
        /// next call assigns it.
        /// </summary>
        private FileType FileType { get; set; }

        protected TeamsBackupFeature(IMSGraphProvider graphProvider, IPublicSelridorRestService selridorService, FeatureHelper featureHelper)
            : base(graphProvider, selridorService, featureHelper)
        {
        }
        
        /// <summary>
        /// Deletes the protected object matching an external id. It reports the outcome as a bool:
        /// any exception from the service is logged as a warning and becomes false, so callers can
        /// count failures without a try block.
        /// </summary>
        protected async Task<bool> DeleteProtectedObjectAsync(ITeamsTaskDetails taskDetails, string externalSourceId)
        {
            try
            {
                await SelridorService.DeleteProtectedObjectByExternalIdAsync(externalSourceId, taskDetails.CancellationSource.Token);

                return true;
            }
            catch (Exception e)
            {
                FeatureHelper.Logger.Warning(e, "Can't delete object with externalSourceId '{ExternalSourceId}'", externalSourceId);

                return false;
            }
        }

        /// <summary>
        /// Wraps a delete-action item into a result whose BackedUp flag is the delete outcome. Both
        /// paths return a null TempGuid; an unexpected exception is also recorded in the error
        /// handler under the item id.
        /// </summary>
        private async Task<TeamsResultBackup<T>> DeleteProtectedObjectAsync<T>(ITeamsTaskDetails taskDetails, TeamsDetailsBackup<T> detailsBackup) where T : Entity
        {
            try
            {
                var isDeleted = await DeleteProtectedObjectAsync(taskDetails, detailsBackup.BackupItem.Id);

                return new TeamsResultBackup<T>(detailsBackup.BackupItem, detailsBackup.Action, isDeleted, null);
            }
            catch (Exception ex)
            {
                FeatureHelper.ErrorHandler.SetError(detailsBackup.BackupItem.Id, ex);
                FeatureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception", nameof(TeamsBackupFeature), nameof(DeleteProtectedObjectAsync));

                return new TeamsResultBackup<T>(detailsBackup.BackupItem, detailsBackup.Action, false, null);
            }
        }

        /// <summary>
        /// Splits stored items into those needing a confirmation call and those reported as-is. It
        /// sends one batch confirmation, then returns the reported items followed by the confirmed
        /// ones, so the output order differs from the input order.
        /// </summary>
        private async Task<ICollection<TeamsResultBackup<T>>> SendConfirmationSavedFiles<T>(ITaskDetails taskDetails,
            IEnumerable<TeamsStoreBackup<T>> resultSavedItems) where T : Entity
        {
            try
            {
                // The key is non-null only when TempGuid is non-empty, or when TempGuid is an
                // empty string and the item is backed up. A backed-up item with a null TempGuid
                // gets a null key, so it is reported without confirmation.
                var groupedByFirstVersion = resultSavedItems
                    .Select(teamsStoreBackup => !string.IsNullOrEmpty(teamsStoreBackup.TempGuid) || teamsStoreBackup.BackedUp
                        ? new { Key = teamsStoreBackup.TempGuid, Value = teamsStoreBackup }
                        : new { Key = (string)null, Value = teamsStoreBackup })
                    .ToLookup(k => k.Key is not null);

                // Items without a key had nothing reserved on the service, so their BackedUp flag
                // is reported unchanged.
                var resultBackupItems = groupedByFirstVersion[false]
                    .Select(item => new TeamsResultBackup<T>(item.Value.BackupItem, item.Value.Action, item.Value.BackedUp, item.Value.TempGuid))
                    .ToList();

                // Materialized once because this list feeds both the request and the returned
                // results.
                var resultSavedPageItemsToConfirmation = groupedByFirstVersion[true].Select(s => s.Value).ToList();
                // Failed items are confirmed too, with IsSuccess false, so the service learns
                // about every reserved temp guid.
                var resultsToConfirmation = resultSavedPageItemsToConfirmation
                    .Select(c => new ConfirmationSaveFileRequest
                    {
                        IsSuccess = c.BackedUp,
                        ProtectedObjectGuid = c.Guid,
                        ProtectedObjectVersionGuid = c.VersionGuid,
                        ProtectedObjectTempGuid = c.TempGuid,
                        IsNewFile = c.IsNewFile,
                        FileSize = c.Size
                    })
                    .ToList();

                // All confirmations of the page go out in a single call; if it throws, the catch
                // below rewrites every result.
                await SelridorService.SendConfirmationSavedFilesToFileSystemAsync(resultsToConfirmation, taskDetails.CancellationSource.Token);

                var resultRedirectPageItems = resultSavedPageItemsToConfirmation
                    .Select(s => new TeamsResultBackup<T>(s.BackupItem, s.Action, s.BackedUp, s.TempGuid))
                    .ToList();

                return resultBackupItems
                    .Concat(resultRedirectPageItems)
                    .ToList();
            }
            catch (Exception e)
            {
                // On any failure every item, including those already backed up, is reported as not
                // backed up, keeping its TempGuid.
                FeatureHelper.Logger.Error(e, "{FeatureName} --- {MethodName} has thrown an exception", nameof(TeamsBackupFeature), nameof(SendConfirmationSavedFiles));

                return resultSavedItems
                    .Select(s => new TeamsResultBackup<T>(s.BackupItem, s.Action, false, s.TempGuid))
                    .ToList();
            }
        }

        /// <summary>
        /// Serializes the Graph entity to UTF-8 JSON and writes it through the stage provider under
        /// the metadata returned by the service. The size written is also recorded on the info
        /// object.
        /// </summary>
        private async Task<TeamsStageBackup<T>> SaveFilesToFileSystem<T>(
            TeamsDetailsBackupFileInfo<T> backupFileInfo,
            ITeamsTaskDetails taskDetails,
            IStageProvider stageProvider)
            where T : Entity
        {
            try
            {
                var metadataResponse = backupFileInfo.MetadataResponse;
                // Items without usable metadata are never written. They return failure with no
                // guids; this covers the duplicates and failed metadata calls produced by
                // SendMetadataFiles.
                if (metadataResponse is null || !metadataResponse.IsValid)
                {
                    return new TeamsStageBackup<T>(backupFileInfo.BackupItem, backupFileInfo.Action, false, null, null, null, 0);
                }

                var mailBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(backupFileInfo.BackupItem));
                // A zero-length payload is written as Stream.Null instead of an empty
                // MemoryStream.
                await using var fileStream = mailBytes.Length is not 0
                    ? new MemoryStream(mailBytes)
                    : Stream.Null;
                // The byte count is stored before saving so the success result can carry it as the
                // file size.
                backupFileInfo.FileSize = mailBytes.Length;

                await stageProvider.SaveAsync(fileStream, backupFileInfo.MetadataResponse, cancellationToken: taskDetails.CancellationSource.Token);

                return new TeamsStageBackup<T>(backupFileInfo.BackupItem, backupFileInfo.Action, true,
                    backupFileInfo.MetadataResponse?.TempGuid,
                    backupFileInfo.MetadataResponse?.ProtectedObjectGuid,
                    backupFileInfo?.MetadataResponse.ProtectedObjectVersionGuid,
                    backupFileInfo.FileSize);
            }
            catch (InvalidFileSizeException)
            {
                FeatureHelper.Logger.Error(
                    "Files size don't match. File details: Name={FileName}.aspx, TempGuid={TempGuid}, Id={ExternalSourceId}",
                    backupFileInfo.MetadataResponse.ExternalSourceId, backupFileInfo.MetadataResponse?.TempGuid,
                    backupFileInfo.BackupItem.Id);

                return new TeamsStageBackup<T>(backupFileInfo.BackupItem, backupFileInfo.Action, false,
                    backupFileInfo.MetadataResponse?.TempGuid, backupFileInfo.MetadataResponse?.ProtectedObjectGuid,
                    backupFileInfo.MetadataResponse?.ProtectedObjectVersionGuid, 0);
            }
            catch (DeviceOutOfSpaceException)
            {
                // Running out of space is rethrown rather than turned into an item failure. It
                // leaves the page enumeration and stops the rest of the backup.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error is recorded against the item id and turned into a failed result
                // carrying the metadata guids and size 0.
                FeatureHelper.ErrorHandler.SetError(backupFileInfo.BackupItem.Id, ex);
                FeatureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception", nameof(PageLibraryBackupFeature), nameof(SaveFilesToFileSystem));

                return new TeamsStageBackup<T>(backupFileInfo.BackupItem, backupFileInfo.Action,
                    false,
                    backupFileInfo.MetadataResponse?.TempGuid,
                    backupFileInfo.MetadataResponse?.ProtectedObjectGuid,
                    backupFileInfo.MetadataResponse?.ProtectedObjectVersionGuid, 0);
            }
        }

        /// <summary>
        /// Requests file metadata from the service for one page. It returns one info per duplicate
        /// plus one per response received, each paired with its backup item and action.
        /// </summary>
        private async Task<List<TeamsDetailsBackupFileInfo<T>>> SendMetadataFiles<T>(
            ITaskDetails taskDetails,
            IReadOnlyCollection<TeamsDetailsBackup<T>> backupItems,
            ProtectedObjectDetails container)
            where T : Entity
        {
            try
            {
                // Groups by entity id and keeps the first occurrence. For ids [a, b, a], a and b
                // are sent, and the second a becomes a duplicate.
                var groupedBackupItems = backupItems
                    .GroupBy(g => g.BackupItem.Id)
                    .Select(s =>
                    {
                        var arr = s.ToArray();

                        return new
                        {
                            Item = arr[0],
                            Duplicates = arr[1..]
                        };
                    })
                    .ToList();
                var skipDuplicateResults = groupedBackupItems
                    .SelectMany(s => s.Duplicates)
                    .Select(s =>
                    {
                        FeatureHelper.Logger.Warning("Skip send metadata for duplicate {Id}", s.BackupItem.Id);

                        // Duplicates get invalid metadata, so SaveFilesToFileSystem skips them and
                        // they end up reported as not backed up.
                        return new TeamsDetailsBackupFileInfo<T>(s.BackupItem, s.Action, null, new FileMetadataResponse { IsValid = false });
                    })
                    .ToList();
                var items = groupedBackupItems
                    .Select(s => s.Item)
                    .ToList();
                // Safe from duplicate-key errors because grouping already left one item per id;
                // the dictionary maps responses back to their items.
                var tmp = items.ToDictionary(d => d.BackupItem.Id, d => d);

                // The base CreateFileMetadata returns null. A derived feature overrides it to
                // build each request from the entity, its container and the current FileType.
                var metadataRequest = tmp.Values.Select(detailsBackup => CreateFileMetadata(detailsBackup.BackupItem, container, FileType)).ToList();
                
                // Responses stream back and are matched by ExternalSourceId. An item that gets no
                // response is absent from the returned list.
                await foreach (var response in SelridorService.SendMetadataFilesAsync(metadataRequest, taskDetails.CancellationSource.Token))
                {
                    // An id not among the sent items makes this lookup throw, which sends control
                    // to the catch below.
                    var backupDetails = tmp[response.ExternalSourceId];
                    skipDuplicateResults.Add(new TeamsDetailsBackupFileInfo<T>(
                        backupDetails.BackupItem,
                        backupDetails.Action, null,
                        response));
                }

                return skipDuplicateResults;
            }
            catch (Exception e)
            {
                // On failure every input item, duplicates included, is returned with invalid
                // metadata, and any responses already collected are discarded.
                FeatureHelper.Logger.Error(e, "{FeatureName} --- {MethodName} has thrown an exception", nameof(TeamsBackupFeature), nameof(SendMetadataFiles));

                return backupItems
                    .Select(backupDetails => new TeamsDetailsBackupFileInfo<T>(backupDetails.BackupItem, backupDetails.Action, null, new FileMetadataResponse { IsValid = false }))
                    .ToList();
            }
        }

        /// <summary>
        /// Processes one page of up to 25 items in a fixed order. Deletes are yielded first as they
        /// complete. Then metadata for the rest is requested in one call, each item is staged one
        /// at a time, the storage provider stores them, and the confirmed results are yielded.
        /// </summary>
        private async IAsyncEnumerable<TeamsResultBackup<T>> ExecutePageFileOnFileSystem<T>(
            IReadOnlyCollection<TeamsDetailsBackup<T>> backupItems,
            ITeamsTaskDetails taskDetails,
            ProtectedObjectDetails container
        )
            where T : Entity
        {
            // The stage and storage providers are resolved again for every page from the task's
            // additional properties.
            var (stageProvider, storageProvider) = await FeatureHelper.GetDefaultProvidersAsync(
                taskDetails.AdditionalProperties, SelridorService, taskDetails.CancellationSource.Token);

            // Items with action None belong to neither list, so they produce no result and no
            // counter update.
            var items = backupItems.Where(backupMember => backupMember.Action != Office365ChangeType.None && backupMember.Action != Office365ChangeType.Delete).ToList();
            var deleteItems = backupItems.Where(w => w.Action is Office365ChangeType.Delete).ToAsyncEnumerable();
            // Deletes run one at a time. Success increments the first counter slot and failure the
            // fourth, the same slots the save results use below.
            await foreach (var deleteResult in deleteItems.SelectAwait(DeleteItemAsync))
            {
                if (deleteResult.BackedUp)
                {
                    FeatureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(1, null, null, null, null, null), null, null);
                    FeatureHelper.Logger.Information("{FileType} '{ExternalSourceId}', action '{Action}', status completed", FileType, deleteResult.BackupItem.Id, Office365ChangeType.None);
                }
                else
                {
                    FeatureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(null, null, null, 1, null, null), null, null);
                }

                yield return deleteResult;
            }

            // All non-delete items of the page share one metadata request; duplicates within the
            // page come back marked invalid.
            var metadataFiles = await SendMetadataFiles(taskDetails, items, container);

            // SelectAwait awaits each save before starting the next, so items are staged
            // sequentially.
            var resultSavedItems = await metadataFiles
                .ToAsyncEnumerable()
                .SelectAwait(files => SaveFilesToFileSystemAsync(files))
                .ToListAsync();

            // Storing runs with CancellationToken.None, so cancelling the task does not interrupt
            // this step once reached.
            var results = await storageProvider.StoreObjectsAsync<TeamsStoreBackup<T>>(resultSavedItems, CancellationToken.None)
                .ToListAsync();

            // SendConfirmationSavedFiles never throws, so every stored item yields a result here.
            var totalResult = await SendConfirmationSavedFiles(taskDetails, results);

            foreach (var confirmResult in totalResult)
            {
                if (confirmResult.BackedUp)
                {
                    // The log line identifies the item by its TempGuid, not by the entity id used
                    // elsewhere.
                    FeatureHelper.Logger.Information("{FileType} '{ExternalSourceId}', action '{Action}', status completed", FileType, confirmResult.TempGuid, Office365ChangeType.Add);
                    FeatureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(1, null, null, null, null, null), null, null);
                }
                else
                {
                    FeatureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(null, null, null, 1, null, null), null, null);
                }

                yield return confirmResult;
            }

            // Local adapters capture taskDetails and stageProvider so the per-item methods fit
            // SelectAwait's single-argument delegate.
            async ValueTask<TeamsResultBackup<T>> DeleteItemAsync(TeamsDetailsBackup<T> deleteItem) =>
                await DeleteProtectedObjectAsync(taskDetails, deleteItem);

            async ValueTask<TeamsStageBackup<T>> SaveFilesToFileSystemAsync(TeamsDetailsBackupFileInfo<T> files) =>
                await SaveFilesToFileSystem(files, taskDetails, stageProvider);
        }

        /// <summary>
        /// Computes the changes for one file type and backs them up. Protected objects whose
        /// external id no longer appears in the source are deleted from the service. Source items
        /// with no protected object become Add, and matching items of updatable types become
        /// Update. The collected items go to the paging overload, whose results are returned as a
        /// list.
        /// </summary>
        protected async Task<List<TeamsResultBackup<T>>> BackupItemsAsync<T>(
            ITeamsTaskDetails taskDetails,
            ProtectedObjectDetails teamsMembersContainer,
            string featureName,
            FileType fileType,
            IReadOnlyCollection<T> cloudSourceItems)
            where T : Entity
        {
            // Only live objects of exactly this file type take part in the comparison; deleted
            // ones are ignored.
            var protectedObjects = await FeatureHelper.GetSynchronizedContainersAsync(taskDetails, teamsMembersContainer, fileType)
                .Where(c => !c.Deleted && c.Type == fileType)
                .ToListAsync();

            if (taskDetails.Options.ForceFullBackup)
            {
                // A forced full backup keeps only the root object named after the feature. Every
                // other existing item then falls out of protectedObjectsIds and is re-added as
                // new, and protected objects outside this narrowed list are not deleted.
                protectedObjects = new List<ProtectedObjectDetails>(protectedObjects.Where(c => c.Path == RootPath && c.Name == featureName));
            }

            var cloudSourceIds = cloudSourceItems.Select(c => c.Id).ToHashSet();
            var protectedObjectsIds = protectedObjects.Select(m => m.ExternalSourceId).ToHashSet();

            // Deletions run sequentially and ToListAsync only drives them; the surviving list is
            // discarded. A failed delete is logged and counted in the fourth counter slot, a
            // success in the first.
            await (protectedObjects
                .Where(details => !cloudSourceIds.Contains(details.ExternalSourceId))
                .ToAsyncEnumerable()
                .SelectAwait(async member =>
                {
                    if (!await DeleteProtectedObjectAsync(taskDetails, member.ExternalSourceId))
                    {
                        FeatureHelper.Logger.Information("{FileType} '{ExternalSourceId}', action '{Action}', status failed", fileType, member?.ExternalSourceId, Office365ChangeType.Delete);
                        FeatureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(null, null, null, 1, null, null), null, null);

                        return default;
                    }

                    FeatureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(1, null, null, null, null, null), null, null);
                    FeatureHelper.Logger.Information("{FileType} '{ExternalSourceId}', action '{Action}', status completed", fileType, member?.ExternalSourceId, Office365ChangeType.Delete);

                    return member;
                })
                .Where(member => member != default))
                .ToListAsync();

            // These types are never marked Update; a changed item of one of them is only backed up
            // again if it is missing and so counts as Add.
            var fileTypeNotUpdate = new[]
            {
                FileType.TEAMS_INSTALLED_APP_ITEM,
                FileType.TEAMS_MEMBER_ITEM,
                FileType.TEAMS_CHANNEL_TAB_ITEM,
                FileType.TEAMS_CHANNEL_MEMBER_ITEM
            };

            // Matching here uses ExternalSourceId only, while the update test also considers
            // NewExternalSourceId. An item whose id equals a NewExternalSourceId can therefore
            // land in both lists; SendMetadataFiles drops the later copy only when both fall in
            // the same page.
            var addedBackupItems = cloudSourceItems.Where(member => !protectedObjectsIds.Contains(member.Id))
                .Select(member => new TeamsDetailsBackup<T>(member, Office365ChangeType.Add));

            // An item counts as updated when a protected object of an updatable type has its
            // effective id. The current time in milliseconds must also differ from that object's
            // LastWriteDate, so only an exact millisecond match skips it.
            var updatedBackupItems = cloudSourceItems
                .Where(item => (protectedObjects
                    .Any(protectedObject =>
                    {
                        if (!fileTypeNotUpdate.Contains(protectedObject.Type))
                        {
                            return item.Id == (protectedObject.NewExternalSourceId ?? protectedObject.ExternalSourceId) &&
                                   DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() != protectedObject.LastVersion.LastWriteDate;
                        }

                        return false;
                    })))
                .Select(item => new TeamsDetailsBackup<T>(item, Office365ChangeType.Update));

            // Adds come first, so within the 25-item pages all new items are processed before
            // updates.
            var backupItems = addedBackupItems.Concat(updatedBackupItems).ToList();

            return await BackupItemsAsync(
                    backupItems,
                    taskDetails,
                    teamsMembersContainer,
                    fileType)
                .ToListAsync();
            
        }

        /// <summary>
        /// Sets the shared FileType, reports the total item count, and splits the items into chunks
        /// of 25. For 60 items that gives pages of 25, 25 and 10. SelectMany runs them one after
        /// another and concatenates their results lazily.
        /// </summary>
        private IAsyncEnumerable<TeamsResultBackup<T>> BackupItemsAsync<T>(
            IEnumerable<TeamsDetailsBackup<T>> items,
            ITeamsTaskDetails taskDetails,
            ProtectedObjectDetails container,
            FileType fileType)
            where T : Entity
        {
            // Assigned at call time, before enumeration starts, because the page pipeline reads
            // FileType while it runs.
            FileType = fileType;

            // Count() enumerates items once here and Buffer enumerates it again.
            FeatureHelper.PushDiagnosticData(taskDetails, null, items.Count(), null, null, null, null);

            return items
                .Buffer(25)
                .ToAsyncEnumerable()
                .SelectMany(chunk => ExecutePageFileOnFileSystem(chunk.ToList(), taskDetails, container));
        }

        /// <summary>
        /// Hook for derived features to build the metadata request of one entity; this base version
        /// returns null.
        /// </summary>
        protected virtual FileMetadataRequest CreateFileMetadata(Entity entity, ProtectedObjectDetails container, FileType fileType)
        {
            return null;
        }

        /// <summary>
        /// Reconciles container records with the source entities for one feature. The parent
        /// container (Name == featureName) is set aside. Containers whose entity no longer exists
        /// are removed, missing ones are created under the parent, and changed ones are patched
        /// with fresh metadata. It returns the working list afterwards: kept, updated and newly
        /// created containers.
        /// </summary>
        protected async Task<List<ProtectedObjectDetails>> SynchronizeContainersAsync<TEntity>(
            IReadOnlyCollection<ProtectedObjectDetails> protectedContainers,
            IReadOnlyCollection<TEntity> sourceItems,
            IOffice365TaskDetails taskDetails,
            string featureName,
            FileType fileType,
            Func<TEntity, ITeamsMetadata> createMetadata)
            where TEntity : Entity
        {
            // The working list excludes the parent container, so the parent is never removed or
            // patched here.
            var workingContainers = new LockingList<ProtectedObjectDetails>(protectedContainers.Where(x => x.Name != featureName).ToList());
            // SingleOrDefault throws if more than one container carries the feature name; null
            // means new containers are created without a parent.
            var parentProtectedContainer = protectedContainers.SingleOrDefault(v => v.Name == featureName);

            // Reports the container total minus one, leaving out the parent container.
            FeatureHelper.PushDiagnosticData(
                taskDetails,
                null,
                null,
                protectedContainers.Count - 1,
                null,
                null,
                null);

            var sourceItemsIds = sourceItems.Select(x => x.Id).ToList();

            // The effective id is NewExternalSourceId when set, otherwise ExternalSourceId.
            // Containers whose effective id is not among the source ids are removed.
            foreach (var protectedContainer in workingContainers.Where(protectedObject => !sourceItemsIds.Contains(protectedObject.NewExternalSourceId ?? protectedObject.ExternalSourceId)))
            {
                // A successful removal increments the second counter slot and a failure the sixth.
                // In either case the container leaves the working list, so it is not returned.
                var isDeletedContainer = await FeatureHelper.RemoveContainerAsync(taskDetails, protectedContainer);

                if (isDeletedContainer)
                {
                    FeatureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(null, 1, null, null, null, null), null, null);
                }
                else
                {
                    FeatureHelper.Logger.Error("{Type} '{Id}', action '{Action}'', status failed", fileType, protectedContainer.NewExternalSourceId ?? protectedContainer.ExternalSourceId, Office365ChangeType.Delete);

                    FeatureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(null, null, null, null, null, 1), null, null);
                }

                FeatureHelper.Logger.Information("{Type} '{ExternalSourceId}', action '{Action}', status completed", fileType, protectedContainer?.NewExternalSourceId ?? protectedContainer.ExternalSourceId, Office365ChangeType.Delete);

                workingContainers.Remove(protectedContainer);
            }

            // Entities are handled one at a time. The projected results are filtered and
            // discarded; the working list is what records the outcome.
            await sourceItems
                .ToAsyncEnumerable()
                .SelectAwait(
                    async entity =>
                    {
                        ProtectedObjectDetails parentWorkingContainer = null;

                        var currentParentWorkingContainer =
                            workingContainers.FirstOrDefault(c => (c.NewExternalSourceId ?? c.ExternalSourceId) == entity.Id);
                        // One timestamp per entity serves as both the new container's write date
                        // and the patch's LastWriteTime.
                        var currentWriteDate = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                        // No container carries this entity's id, so one is created and added. A
                        // null result from creation counts as a failure in the sixth slot.
                        if (currentParentWorkingContainer == null)
                        {
                            parentWorkingContainer = CreateParentWorkingContainer();

                            if (parentWorkingContainer != null)
                            {
                                FeatureHelper.Logger.Information("{Type} '{ExternalSourceId}', action '{Action}', status completed", fileType, parentWorkingContainer.NewExternalSourceId ?? parentWorkingContainer.ExternalSourceId, Office365ChangeType.Add);

                                workingContainers.Add(parentWorkingContainer);

                                FeatureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(null, 1, null, null, null, null), null, null);

                                return new TeamsContainerDetails(
                                    parentWorkingContainer,
                                    Office365ChangeType.Add,
                                    true);
                            }

                            FeatureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(null, null, null, null, null, 1), null, null);
                            FeatureHelper.Logger.Information("{Type} '{ExternalSourceId}', action '{Action}', status failed", fileType, entity.Id, Office365ChangeType.Add);

                            return null;
                        }

                        // A container whose LastWriteDate differs from the current millisecond is
                        // refreshed.
                        if (currentWriteDate != currentParentWorkingContainer.LastVersion.LastWriteDate)
                        {
                            // When the effective id differs from the entity id, the container is
                            // removed and recreated instead of patched. This path returns null
                            // even after a successful recreate.
                            if ((currentParentWorkingContainer.NewExternalSourceId ?? currentParentWorkingContainer.ExternalSourceId) != entity.Id)
                            {
                                if (!await FeatureHelper.RemoveContainerAsync(taskDetails, currentParentWorkingContainer))
                                {
                                    FeatureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(null, null, null, null, null, 1), null, null);

                                    return null;
                                }

                                FeatureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(null, 1, null, null, null, null), null, null);
                                FeatureHelper.Logger.Information("{Type} '{ExternalSourceId}', action '{Action}', status completed", fileType, currentParentWorkingContainer.NewExternalSourceId ?? currentParentWorkingContainer.ExternalSourceId, Office365ChangeType.Delete);

                                workingContainers.Remove(currentParentWorkingContainer);

                                parentWorkingContainer = CreateParentWorkingContainer();
                                if (parentWorkingContainer == null)
                                {
                                    return null;
                                }

                                workingContainers.Add(parentWorkingContainer);

                                FeatureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(null, 1, null, null, null, null), null, null);
                                FeatureHelper.Logger.Information("{Type} '{ExternalSourceId}', action '{Action}', status completed", fileType, parentWorkingContainer.NewExternalSourceId ?? parentWorkingContainer.ExternalSourceId, Office365ChangeType.Add);

                                return null;
                            }

                            // The patch always carries the new write time and metadata; the name
                            // changes only if the display name is present and differs.
                            var metadata = createMetadata(entity);
                            var patchRequest = new ProtectedObjectsPatchRequest
                            {
                                LastWriteTime = currentWriteDate,
                                Metadata = new Dictionary<string, object> { [nameof(TeamsMetadata)] = metadata }
                            };

                            if (metadata.DisplayName != null && currentParentWorkingContainer.Name != metadata.DisplayName)
                            {
                                patchRequest.Name = metadata.DisplayName;
                            }

                            // Removed before the update call. If the update returns null, the
                            // container stays out of the working list and is not returned.
                            workingContainers.Remove(currentParentWorkingContainer);

                            // parentWorkingContainer is still null at this point, since every
                            // branch that sets it has returned, so the existing container's Guid
                            // is always used.
                            parentWorkingContainer = await FeatureHelper.UpdateContainerAsync(
                                taskDetails,
                                parentWorkingContainer == null ? currentParentWorkingContainer.Guid : parentWorkingContainer.Guid,
                                patchRequest);

                            if (parentWorkingContainer != null)
                            {
                                FeatureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(null, 1, null, null, null, null), null, null);
                                FeatureHelper.Logger.Information("{Type} '{ExternalSourceId}', action '{Action}', status completed", fileType, parentWorkingContainer.NewExternalSourceId ?? parentWorkingContainer.ExternalSourceId, Office365ChangeType.Update);

                                workingContainers.Add(parentWorkingContainer);

                                return new TeamsContainerDetails(
                                    parentWorkingContainer,
                                    Office365ChangeType.Update,
                                    true);
                            }

                            FeatureHelper.PushDiagnosticData(taskDetails, null, null, null, new Counter(null, null, null, null, null, 1), null, null);

                            FeatureHelper.Logger.Information("{Type} '{ExternalSourceId}', action '{Action}', status failed", fileType, entity.Id, Office365ChangeType.Update);
                        }

                        // Reached when the write dates match exactly or the update failed; no
                        // change is reported.
                        return null;

                        // Builds a new container under the parent from fresh metadata, named by
                        // its display name or, failing that, its metadata id, with the entity id
                        // as external id.
                        ProtectedObjectDetails CreateParentWorkingContainer()
                        {
                            var metadata = createMetadata(entity);

                            return FeatureHelper.CreateContainer(
                                taskDetails,
                                parentProtectedContainer,
                                metadata.DisplayName ?? metadata.Id,
                                currentWriteDate,
                                fileType,
                                entity.Id,
                                new Dictionary<string, object>
                                {
                                    [nameof(TeamsMetadata)] = metadata
                                });
                        }
                    })
                .Where(member => member != null)
                .ToListAsync();

            // Returns a copy of the working list after all removals, creations and updates.
            return workingContainers.ToList();
        }
    }
}

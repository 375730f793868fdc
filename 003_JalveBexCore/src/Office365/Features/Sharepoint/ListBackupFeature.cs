using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Extensions;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.SelridorRestCommunication.Model;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Features.Sharepoint;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders.Serializers.Json.Handlers;
using MediatR;
using Microsoft.Graph;
using Newtonsoft.Json;
using Serilog;
using ChangeType = Microsoft.SharePoint.Client.ChangeType;

// ReSharper disable StringLiteralTypo

namespace JalveBex.Core.Office365.Features.SharePoint
{
    public sealed partial class ListBackupFeature : IAsyncDisposable
    {
        #region Fields
        private readonly IGraphServiceClient _graphClient;
        private readonly IPublicSelridorRestService _selridorRestService;
        private readonly ISharePointProvider _sharePointProvider;
        private readonly string _rootPath = "/office365/sharepoint";
        private readonly FeatureHelper _featureHelper;
        private readonly ListFeatureHelper _listFeatureHelper;
        #endregion


        #region Properties
        private IStageProvider StageProvider { get; set; }
        private IStorageProvider StorageProvider { get; set; }
        #endregion


        #region Con-/Destructors
        public ListBackupFeature(IGraphServiceClient graphClient, IPublicSelridorRestService selridorRestService,
            ISharePointProvider sharePointProvider, IStageProvider stageProvider, IStorageProvider storageProvider,
            FeatureHelper featureHelper, ListFeatureHelper listFeatureHelper)
        {
            _featureHelper = featureHelper;
            _listFeatureHelper = listFeatureHelper;
            _graphClient = graphClient;
            _selridorRestService = selridorRestService;
            _sharePointProvider = sharePointProvider;
            StageProvider = stageProvider;
            StorageProvider = storageProvider;
        }


        #region Methods - Dispose
        /// <summary>
        /// Nothing is held that needs releasing, so an already completed task is returned.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return new ValueTask(Task.CompletedTask);
        }
        #endregion
        #endregion


        #region Methods
        internal async Task BackupListsAsync(SharePointTaskDetails taskDetails, Site site,
            ProtectedObjectDetails restoredSharePointContainer)
        {
            try
            {
                // Gets the root "lists" container for the site. Every list container is created
                // under it.
                var restoreContainer = await _featureHelper.RestoreContainerAsync(taskDetails,
                    restoredSharePointContainer, "lists", FileType.SHAREPOINT_LIST);
                // A root container marked deleted is undeleted first so that the list containers
                // below it are treated as live again.
                if (restoreContainer.Deleted)
                {
                    var patchRequest = new ProtectedObjectsPatchRequest
                    {
                        Deleted = false, ExternalSourceId = restoreContainer.ExternalSourceId
                    };
                    restoreContainer = await _featureHelper.UpdateContainerAsync(taskDetails, restoreContainer.Guid,
                        patchRequest);
                }

                // Containers already marked deleted are left out, so they can never be matched to
                // a live list below.
                var protectedContainers = await _featureHelper
                    .GetSynchronizedContainersAsync(taskDetails, restoreContainer, FileType.SHAREPOINT_LIST)
                    .Where(c => c.Deleted == false)
                    .ToListAsync();

                // A forced full backup keeps only the root "lists" container. Every live list then
                // gets a fresh container in the sync step, and no stored item is compared or
                // cleaned.
                if (taskDetails.Options.ForceFullBackup)
                {
                    protectedContainers = new List<ProtectedObjectDetails>(protectedContainers.Where(c =>
                        c.Path == _rootPath && c.Name == "lists"));
                }

                var cloudSourceList =
                    await _listFeatureHelper
                        .GetListsAsync(_graphClient, taskDetails.SiteExternalSourceId, taskDetails.CancellationSource.Token)
                        .ToListAsync();
                // Brings the stored list containers in step with the live lists before any item
                // work. The returned set is what items are matched against.
                var synchronizedContainers = await SynchronizeListContainersStructureAsync(protectedContainers,
                    cloudSourceList, taskDetails);

                List<ProtectedObjectDetails> protectedListItems;

                // Stored items are loaded only for incremental runs. With the empty list used in a
                // full run, every live item counts as new.
                if (taskDetails.Options.ForceFullBackup == false)
                {
                    protectedListItems = await _featureHelper
                        .GetSynchronizedContainersAsync(taskDetails, restoreContainer, FileType.SHAREPOINT_LIST_ITEM)
                        .Where(c => c.Deleted == false)
                        .ToListAsync();
                }
                else
                {
                    protectedListItems = new List<ProtectedObjectDetails>();
                }

                // Case-insensitive, the same as the per-list source id set. An id that differs
                // only in case still counts as already stored.
                var protectedListItemIds = new HashSet<string>(protectedListItems.Select(s => s.ExternalSourceId),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var list in cloudSourceList)
                {
                    var listItemsSource = await GetListItemsAsync(taskDetails.SiteExternalSourceId, list,
                        taskDetails.CancellationSource.Token).ToListAsync();
                    // Unique ids of the items now in this list. A stored item under this list's
                    // container whose id is not here is removed from the backup.
                    var listItemsSourceIds = new HashSet<string>(listItemsSource.Select(s => s.SharepointIds.ListItemUniqueId), StringComparer.OrdinalIgnoreCase);
                    // Matches by id or by name, in the same way as the sync step. A list with no
                    // live container gets no item backup this run.
                    var parentContainer = synchronizedContainers.FirstOrDefault(protectedObject =>
                        (protectedObject.ExternalSourceId == list.Id || protectedObject.Name == list.Name) &&
                        protectedObject.Deleted == false);
                    if (parentContainer != null)
                    {
                        //Clean invalid list items
                        var deletedListItemIds = await protectedListItems
                            .ToAsyncEnumerable()
                            .Where(protectedListItem =>
                                protectedListItem.Parent.Guid == parentContainer.Guid &&
                                listItemsSourceIds.Contains(protectedListItem.ExternalSourceId) == false)
                            .SelectAwait(async protectedListItem =>
                            {
                                // A failed delete is logged and dropped from the result, so it
                                // does not count toward the deleted total.
                                if (await RemoveItem(taskDetails, protectedListItem) == false)
                                {
                                    _featureHelper.Logger.Information(
                                        "{ListType} '{ExternalSourceId}', action '{Action}', status failed",
                                        ListType.ListItem,
                                        protectedListItem?.ExternalSourceId, ChangeType.DeleteObject);
                                    return null;
                                }

                                _featureHelper.Logger.Information(
                                    "{ListType} '{ExternalSourceId}', action '{Action}', status completed",
                                    ListType.ListItem,
                                    protectedListItem?.ExternalSourceId ?? "", ChangeType.DeleteObject);
                                _featureHelper.PushDiagnosticData(taskDetails,
                                    counter: new Counter(1, null, null),
                                    deltaCounter: new DeltaCounter(1, null));
                                return protectedListItem;
                            })
                            .Where(listItem => listItem != null)
                            .ToListAsync();

                        // Live items with no stored counterpart by unique id are queued as Add.
                        var deletedListItems = listItemsSource
                            .Where(cloudListItem =>
                                protectedListItemIds.Contains(cloudListItem.SharepointIds.ListItemUniqueId) == false)
                            .Select(listItem => new DetailsBackupListItem(listItem, ChangeType.Add));

                        // A stored item counts as changed when its live modified time, in Unix
                        // milliseconds, differs from the stored LastWriteDate. For example, stored
                        // 1000 and live 1001 queues an Update. Items with no modified time are
                        // never queued as Update.
                        var updatedListItems = listItemsSource
                            .Where(cloudListItem => protectedListItems.Any(protectedListItem =>
                            {
                                var result = cloudListItem.SharepointIds.ListItemUniqueId == protectedListItem.ExternalSourceId;
                                if (result)
                                {
                                    if (cloudListItem.LastModifiedDateTime.HasValue == false)
                                    {
                                        return false;
                                    }

                                    var lastModifiedDateTime = cloudListItem.LastModifiedDateTime.Value.UtcDateTime;
                                    var exLastModifiedDateTime =
                                        new DateTimeOffset(lastModifiedDateTime).ToUnixTimeMilliseconds();
                                    result = exLastModifiedDateTime != protectedListItem.LastVersion.LastWriteDate;
                                }

                                return result;
                            }))
                            .Select(listItem => new DetailsBackupListItem(listItem, ChangeType.Update));

                        // Only Add and Update entries are built here. Source-side deletions were
                        // already handled above.
                        var allListItems = deletedListItems.Concat(updatedListItems).ToList();

                        // The total counter includes both the queued items and the successful
                        // removals.
                        _featureHelper.PushDiagnosticData(taskDetails, null,
                            allListItems.Count + deletedListItemIds.Count());

                        // ToListAsync forces the lazy pipeline to run. Without it no item would be
                        // sent.
                        await BackupListItemsAsync(allListItems, taskDetails, parentContainer)
                            .ToListAsync();
                    }
                }
            }
            catch (SelridorTaskCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception",
                    nameof(ListBackupFeature), nameof(BackupListsAsync));
                throw;
            }
        }
        /// <summary>
        /// Returns the working set of list containers after stale containers are removed, new lists
        /// get containers, and changed lists are updated. A container is matched to a live list by
        /// id or by name.
        /// </summary>
        private async Task<List<ProtectedObjectDetails>> SynchronizeListContainersStructureAsync(
            IReadOnlyCollection<ProtectedObjectDetails> protectedContainers, IReadOnlyCollection<List> cloudList,
            SharePointTaskDetails taskDetails)
        {
            // The working set is changed from inside the async select below, so a locking list is
            // used.
            var workingContainers = new LockingList<ProtectedObjectDetails>(protectedContainers);

            // First throws when no container is named "lists". The root must be in
            // protectedContainers, and a full run keeps it on purpose.
            var parent = workingContainers.First(v => v.Name == "lists");

            //Remove from system old containers
            foreach (var protectedObject in
                     workingContainers.Where(protectedObject => protectedObject.Guid != parent.Guid && (cloudList.FirstOrDefault(c => protectedObject.ExternalSourceId == c.Id || protectedObject.Name == c.Name) == null)))
            {
                // Counts the container as processed before removal is tried. The completed counter
                // further down is pushed even after a failed removal.
                _featureHelper.PushDiagnosticData(taskDetails, null, null, 1);

                if (_featureHelper.RemoveContainer(taskDetails, protectedObject) == false)
                {
                    _featureHelper.Logger.Error(
                        "{ListType} '{ListId}', action '{Action}'', status failed",
                        ListType.List,
                        protectedObject.ExternalSourceId, ChangeType.DeleteObject);
                }

                _featureHelper.Logger.Information("{ListType} '{ExternalSourceId}', action '{Action}', status completed",
                    ListType.List,
                    protectedObject?.ExternalSourceId ?? "", ChangeType.DeleteObject);
                _featureHelper.PushDiagnosticData(taskDetails,
                    counter: new Counter(null, 1));
                workingContainers.Remove(protectedObject);
            }

            //Generate new backup containers
            await cloudList.ToAsyncEnumerable()
                .SelectAwait(async list =>
                {
                    // Each live list is handled one at a time in order. The first container
                    // matching by id or name decides whether to create, update or skip.
                    var container = workingContainers.FirstOrDefault(c =>
                        c.ExternalSourceId == list.Id || c.Name == list.Name);

                    var date = list.LastModifiedDateTime.Value.UtcDateTime;
                    var lastWriteTime = new DateTimeOffset(date).ToUnixTimeMilliseconds();

                    // No container yet: a new one is created under the root with the list
                    // metadata. A failed creation is logged, and the list then has no container
                    // for item backup.
                    if (container == null)
                    {
                        _featureHelper.PushDiagnosticData(taskDetails, null, null, 1);
                        var metadataDictionary = new Dictionary<string, object>
                        {
                            ["ListMetadata"] = CreateMetadata(list)
                        };
                        var newContainer =
                            _featureHelper.CreateContainer(taskDetails, parent, list.DisplayName, lastWriteTime,
                                FileType.SHAREPOINT_LIST, list.Id, metadataDictionary);

                        if (newContainer != null)
                        {
                            _featureHelper.Logger.Information(
                                "{ListType} '{ExternalSourceId}', action '{Action}', status completed",
                                ListType.List,
                                newContainer.ExternalSourceId,
                                ChangeType.Add);
                            _featureHelper.PushDiagnosticData(taskDetails,
                                counter: new Counter(null, 1));

                            workingContainers.Add(newContainer);
                            return (new ResultBackupList(newContainer, ChangeType.Add, true));
                        }

                        _featureHelper.Logger.Information(
                            "{ListType} '{ExternalSourceId}', action '{Action}', status failed",
                            ListType.List,
                            list.Id, ChangeType.Add);
                    }
                    else if (list.LastModifiedDateTime.HasValue && lastWriteTime != container.LastVersion.LastWriteDate)
                    {
                        _featureHelper.PushDiagnosticData(taskDetails, null, null, 1);

                        // A display name that differs, ignoring case, cannot be patched. The
                        // container is removed and created again with the new name. If removal
                        // fails, the old container stays in the working set.
                        if (container.Name.Equals(list.DisplayName, StringComparison.InvariantCultureIgnoreCase) == false)
                        {
                            if (_featureHelper.RemoveContainer(taskDetails, container) == false)
                            {
                                return null;
                            }

                            _featureHelper.Logger.Information(
                                "{ListType} '{ExternalSourceId}', action '{Action}', status completed",
                                ListType.List,
                                container.ExternalSourceId, ChangeType.DeleteObject);

                            workingContainers.Remove(container);

                            var newContainer =
                                _featureHelper.CreateContainer(taskDetails, parent, list.DisplayName,
                                    lastWriteTime, FileType.SHAREPOINT_LIST, list.Id,
                                    new Dictionary<string, object>
                                    {
                                        ["ListMetadata"] = CreateMetadata(list)
                                    });
                            if (newContainer == null)
                            {
                                return null;
                            }

                            workingContainers.Add(newContainer);
                            _featureHelper.Logger.Information(
                                "{ListType} '{ExternalSourceId}', action '{Action}', status completed",
                                ListType.List,
                                newContainer.ExternalSourceId, ChangeType.Add);
                            _featureHelper.PushDiagnosticData(taskDetails,
                                counter: new Counter(null, 1));
                        }
                        else
                        {
                            var patchRequest =
                                new ProtectedObjectsPatchRequest
                                {
                                    LastWriteTime = lastWriteTime,
                                    Metadata = new Dictionary<string, object>
                                    {
                                        ["ListMetadata"] = CreateMetadata(list)
                                    }
                                };

                            // The old entry is taken out before patching and replaced with the
                            // patched copy. If the patch fails, the list is left with no container
                            // for this run and its items are skipped.
                            workingContainers.Remove(container);
                            var updatedContainer = await _featureHelper.UpdateContainerAsync(taskDetails,
                                container.Guid,
                                patchRequest);
                            if (updatedContainer != null)
                            {
                                _featureHelper.Logger.Information(
                                    "{ListType} '{ExternalSourceId}', action '{Action}', status completed",
                                    ListType.List,
                                    updatedContainer.ExternalSourceId, ChangeType.Update);
                                _featureHelper.PushDiagnosticData(taskDetails,
                                    counter: new Counter(null, 1));

                                workingContainers.Add(updatedContainer);

                                return (new ResultBackupList(updatedContainer, ChangeType.Update, true));
                            }
                            _featureHelper.Logger.Information(
                                "{ListType} '{ExternalSourceId}', action '{Action}', status failed",
                                ListType.List,
                                list.Id, ChangeType.Update);
                        }
                    }

                    return null;
                })
                .Where(list => list != null)
                .ToListAsync();

            return workingContainers.ToList();
        }

        /// <summary>
        /// Items are handled in chunks of 25. Each chunk makes its own metadata, staging, storage
        /// and confirmation round trip.
        /// </summary>
        internal IAsyncEnumerable<ResultBackupListItem> BackupListItemsAsync(
            List<DetailsBackupListItem> sourceListItemsList, SharePointTaskDetails taskDetails,
            ProtectedObjectDetails container)
        {
            var chunks = sourceListItemsList.Buffer(25);
            return chunks.ToAsyncEnumerable()
                .SelectMany(chunk => ExecuteListFileOnFileSystem(chunk.ToList(), taskDetails, container));
        }

        /// <summary>
        /// Order per chunk: deletions first, then metadata registration, then staging, storing and
        /// confirming. Staging needs the TempGuid returned by the metadata call, and confirmation
        /// needs the stored result.
        /// </summary>
        private async IAsyncEnumerable<ResultBackupListItem> ExecuteListFileOnFileSystem(
            List<DetailsBackupListItem> executeListItems, SharePointTaskDetails taskDetails,
            ProtectedObjectDetails container)
        {
            {
                // NoChange and DeleteObject entries never reach the metadata call.
                var listItems = executeListItems.Where(w => w.Action is not ChangeType.NoChange and not ChangeType.DeleteObject)
                    .ToList();

                var deletedListItemIds = executeListItems.Where(w => w.Action == ChangeType.DeleteObject);

                await foreach (var result in deletedListItemIds
                    .ToAsyncEnumerable().SelectAwait(async deleteItem => await DeleteListItemAsync(taskDetails, deleteItem)))
                {
                    if (result.BackedUp)
                    {
                        _featureHelper.PushDiagnosticData(taskDetails, counter: new Counter(1),
                            deltaCounter: new DeltaCounter(1, null));
                    }
                    yield return result;
                }

                var decoratedListItemsList =
                    await SendMetadataFiles(listItems, container, taskDetails.CancellationSource.Token);

                var addOrUpdateListItems = await decoratedListItemsList.ToAsyncEnumerable()
                    .SelectAwait(async files => await SaveFilesToFileSystem(files, taskDetails)).ToListAsync();

                var savedResult = await StorageProvider
                    .StoreObjectsAsync<StoreBackupListItem>(addOrUpdateListItems, CancellationToken.None)
                    .ToListAsync();
                var resultSavedListItemsToFileSystem =
                    await SendConfirmationSavedFiles(savedResult, taskDetails.CancellationSource.Token);

                foreach (var result in resultSavedListItemsToFileSystem)
                {
                    if (result.BackedUp)
                    {
                        _featureHelper.PushDiagnosticData(taskDetails, counter: new Counter(1),
                            deltaCounter: new DeltaCounter(1, null));
                        _featureHelper.Logger.Information(
                            "{ListType} '{ListItemUniqueId}', action '{Action}', status 'completed'",
                            ListType.ListItem, result.ListItem.SharepointIds.ListItemUniqueId, result.Action);
                    }
                    else
                    {
                        _featureHelper.Logger.Information(
                            "{ListType} '{ListItemUniqueId}', action '{Action}', status 'failed'",
                            ListType.ListItem, result.ListItem.SharepointIds.ListItemUniqueId, result.Action);
                    }
                    yield return result;
                }

            }
        }

        /// <summary>
        /// Never throws except on cancellation. Any other failure is recorded against the item's
        /// unique id and returned as not backed up.
        /// </summary>
        private async Task<ResultBackupListItem> DeleteListItemAsync(
            SharePointTaskDetails taskDetails,
            DetailsBackupListItem deleteListItem)
        {
            try
            {
                var result = await RemoveItem(taskDetails, deleteListItem.Parent, deleteListItem.ListItem);
                return new ResultBackupListItem(deleteListItem.ListItem, deleteListItem.Action,
                    result, deleteListItem.MetadataResponse?.ProtectedObjectGuid);
            }
            catch (SelridorTaskCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception",
                    nameof(ListBackupFeature), nameof(DeleteListItemAsync));
                _featureHelper.ErrorHandler.SetError(deleteListItem.ListItem.SharepointIds.ListItemUniqueId, ex);
                return new ResultBackupListItem(deleteListItem.ListItem, deleteListItem.Action,
                    false, deleteListItem.MetadataResponse?.ProtectedObjectGuid);
            }
        }

        private async Task<List<DetailsBackupListItem>> SendMetadataFiles(List<DetailsBackupListItem> decoratedListItemsList,
            ProtectedObjectDetails container, CancellationToken cancellationToken)
        {
            try
            {
                // Entries sharing a unique id are grouped, and only the newest by modified time is
                // sent. For example, three entries with one id send one request, and the other two
                // are returned with invalid metadata so they are never staged.
                var grouped = decoratedListItemsList.GroupBy(g => g.ListItem.SharepointIds.ListItemUniqueId).Select(s =>
                    {
                        var items = s.OrderByDescending(o => o.ListItem.LastModifiedDateTime).ToArray();
                        return new { Item = items[0], Duplicates = items[1..] };
                    }
                );

                var results = grouped
                    .SelectMany(s => s.Duplicates)
                    .Select(s =>
                    {
                        _featureHelper.Logger.Warning("Skip send metadata for duplicate {item}", s.ListItem.SharepointIds.ListItemUniqueId);
                        return new DetailsBackupListItem(s.ListItem, s.Action, s.Parent, new FileMetadataResponse { IsValid = false});
                    })
                    .ToList();
                // Each group yields one Item, so the dictionary keys are unique.
                var tmp = grouped.Select(s => s.Item)
                    .ToDictionary(d => d.ListItem.SharepointIds.ListItemUniqueId);

                var metadataFiles = tmp.Values
                    .Select(item =>
                        new FileMetadataRequest(item.ListItem.SharepointIds.ListItemUniqueId,
                            $"{item.ListItem.SharepointIds.ListItemUniqueId}.json",
                            container.Guid, FileType.SHAREPOINT_LIST_ITEM, string.Empty,
                            item.ListItem.LastModifiedDateTime?.UtcDateTime.ToUnixTimeMilliseconds(),
                            null, new ListItemMetadata
                            {
                                Title= item.ListItem.Fields.AdditionalData.ContainsKey("Title") ?
                                        (string)item.ListItem.Fields.AdditionalData["Title"] : null
                            }))
                    .ToList();

                await foreach (var result in _selridorRestService.SendMetadataFilesAsync(metadataFiles, cancellationToken))
                {
                    // Responses are matched back by ExternalSourceId. An id not in the request
                    // throws, and the catch then marks the whole chunk invalid.
                    var item = tmp[result.ExternalSourceId];
                    results.Add(new DetailsBackupListItem(item.ListItem, item.Action, item.Parent, result));
                }

                return results;
            }
            catch (SelridorTaskCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception",
                    nameof(ListBackupFeature), nameof(SendMetadataFiles));
                // On failure every item in the chunk gets invalid metadata. Staging then skips
                // them, so the failure does not stop the run.
                return decoratedListItemsList.Select(s =>
                {
                    _featureHelper.ErrorHandler.SetError(s.ListItem.SharepointIds.ListItemUniqueId, ex);
                    return new DetailsBackupListItem(s.ListItem, s.Action, s.Parent, new FileMetadataResponse { IsValid = false });
                }).ToList();
            }
        }

        private async Task<StageBackupListItem> SaveFilesToFileSystem(
            DetailsBackupListItem decoratedListItem, SharePointTaskDetails taskDetails)
        {
            try
            {
                // Items without valid metadata have nothing to stage against. They are passed on
                // as not backed up with whatever GUIDs are known.
                if (decoratedListItem.MetadataResponse == null || decoratedListItem.MetadataResponse.IsValid == false)
                {
                    return new StageBackupListItem(decoratedListItem.ListItem, decoratedListItem.Action, false,
                        decoratedListItem.MetadataResponse?.TempGuid, decoratedListItem.MetadataResponse?.ProtectedObjectGuid);
                }

                List<AttachmentListItemFile> listAttachmentFiles = null;

                // Attachments are fetched only when the Attachments field is present and true. The
                // value is cast directly to bool.
                if (decoratedListItem.ListItem.Fields.AdditionalData.TryGetValue("Attachments", out var attachments) &&
                    (bool) attachments)
                {
                    listAttachmentFiles = await GetAttachmentFilesForListItem(
                        decoratedListItem.ListItem.SharepointIds.SiteUrl,
                        decoratedListItem.ListItem.SharepointIds.ListId, decoratedListItem.ListItem.Id).ToListAsync();
                }


                var attachmentJsonString = JsonConvert.SerializeObject(
                    new SharePointListItem(decoratedListItem.ListItem, listAttachmentFiles));
                var bytes = Encoding.UTF8.GetBytes(attachmentJsonString);
                decoratedListItem.ListItem.AdditionalData ??= new Dictionary<string, object>();
                // The JSON byte size is kept on the item. The confirmation request later reads it
                // as FileSize.
                decoratedListItem.ListItem.AdditionalData["Size"] = (long) bytes.Length;

                // A zero-length payload is staged as Stream.Null instead of an empty memory
                // stream.
                var stream = bytes.Length > 0 ? new MemoryStream(bytes) : Stream.Null;
                await using var _ = stream;
                await StageProvider.SaveAsync(stream, decoratedListItem.MetadataResponse, null,
                    taskDetails.CancellationSource.Token);
                // Adds the staged byte count to the delta counter, for example 2048 for a
                // 2048-byte JSON body.
                _featureHelper.PushDiagnosticData(taskDetails, deltaCounter: new DeltaCounter(null, stream.Length));
                return new StageBackupListItem(decoratedListItem.ListItem, decoratedListItem.Action, true,
                    decoratedListItem.MetadataResponse?.TempGuid, decoratedListItem.MetadataResponse?.ProtectedObjectGuid);
            }
            catch (InvalidFileSizeException)
            {
                _featureHelper.Logger.Error(
                    $"Files size don't match. File details: Name={{ListItemUniqueId}}.json, TempGuid={{TempGuid}}, Id={{ListItemUniqueId}}",
                    decoratedListItem.ListItem.SharepointIds.ListItemUniqueId,
                    decoratedListItem.MetadataResponse?.TempGuid,
                    decoratedListItem.ListItem.SharepointIds.ListItemUniqueId);
                return new StageBackupListItem(decoratedListItem.ListItem, decoratedListItem.Action, false,
                    decoratedListItem.MetadataResponse?.TempGuid, decoratedListItem.MetadataResponse?.ProtectedObjectGuid);
            }
            catch (DeviceOutOfSpaceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception",
                    nameof(ListBackupFeature), nameof(SaveFilesToFileSystem));
                _featureHelper.ErrorHandler.SetError(decoratedListItem.ListItem.SharepointIds.ListItemUniqueId, ex);
                return new StageBackupListItem(decoratedListItem.ListItem, decoratedListItem.Action, false,
                    decoratedListItem.MetadataResponse?.TempGuid, decoratedListItem.MetadataResponse?.ProtectedObjectGuid);
            }
        }

        private async Task<List<ResultBackupListItem>> SendConfirmationSavedFiles(
           List<StoreBackupListItem> resultSavedListItemsList, CancellationToken cancellationToken)
        {
            try
            {
                // An item goes to confirmation only when its key is non-null. That happens when it
                // has a non-empty TempGuid, or when it is backed up with a non-null TempGuid. All
                // other items are returned directly with their current state.
                var sendingFiles = resultSavedListItemsList.Select(savedListItem =>
                        !string.IsNullOrEmpty(savedListItem.TempGuid) || savedListItem.BackedUp
                            ? new { Key = savedListItem.TempGuid, Value = savedListItem }
                            : new { Key = (string)null, Value = savedListItem })
                    .ToLookup(f => f.Key != null);
                var resultBackupListItems = sendingFiles[false].Select(item =>
                        new ResultBackupListItem(item.Value.ListItem, item.Value.Action, item.Value.BackedUp,
                            item.Value.TempGuid))
                    .ToList();
                var resultSavedListItemsToConfirmation = sendingFiles[true]
                    .Select(s => s.Value)
                    .ToList();
                var cfListItems = resultSavedListItemsToConfirmation
                    .Select(c => new ConfirmationSaveFileRequest
                            {
                                IsSuccess = c.BackedUp, 
                                ProtectedObjectGuid = c.Guid, 
                                ProtectedObjectVersionGuid = c.VersionGuid,
                                ProtectedObjectTempGuid = c.TempGuid,
                                IsNewFile = c.IsNewFile,
                                FileSize = c.ListItem.AdditionalData.ContainsKey("Size") ? (long)c.ListItem.AdditionalData["Size"] : 0

                            })
                    .ToList();
                // Successful and failed saves are both confirmed in one call, each flagged with
                // IsSuccess.
                await _selridorRestService.SendConfirmationSavedFilesToFileSystemAsync(cfListItems, cancellationToken);

                var result = resultSavedListItemsToConfirmation
                    .Select(s => new ResultBackupListItem(s.ListItem, s.Action, s.BackedUp, s.TempGuid)).ToList();

                return resultBackupListItems.Concat(result).ToList();
            }
            catch (SelridorTaskCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // If confirmation fails, every item in the chunk is reported as not backed up,
                // even if it was stored.
                _featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception",
                    nameof(ListBackupFeature), nameof(SendConfirmationSavedFiles));
                return resultSavedListItemsList.Select(s =>
                {
                    _featureHelper.ErrorHandler.SetError(s.ListItem.SharepointIds.ListItemUniqueId, ex);
                    return new ResultBackupListItem(s.ListItem, s.Action, false, s.TempGuid);
                }).ToList();
            }
        }

        /// <summary>
        /// Deletes by external id. A container is deleted by its ExternalSourceId, and a list item
        /// by its ListItemUniqueId when one is passed. Returns false on failure and throws only on
        /// cancellation.
        /// </summary>
        [SuppressMessage("ReSharper", "IdentifierTypo")]
        private async Task<bool> RemoveItem(SharePointTaskDetails taskDetails, ProtectedObjectDetails container,
            ListItem listItem = null)
        {
            var externalId = listItem == null ? container.ExternalSourceId : listItem.SharepointIds.ListItemUniqueId;

            try
            {
                await _selridorRestService.DeleteProtectedObjectByExternalIdAsync(externalId,
                    taskDetails.CancellationSource.Token);
                return true;
            }
            catch (SelridorTaskCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _featureHelper.Logger.Warning(ex, "Can't delete object with externalId '{id}'", externalId);
                return false;
            }
        }

        private ListMetadata CreateMetadata(List list)
        {
            return new ListMetadata
            {
                Description = list.Description,
                ContentTypesEnabled = list.ListInfo.ContentTypesEnabled,
                Hidden = list.ListInfo.Hidden,
                Template = list.ListInfo.Template,
                ColumnDefinitions = list.Columns,
            };
        }

        /// <summary>
        /// Returns the items of one list page by page. Fields are trimmed to the list's columns,
        /// and repeat unique ids across pages are dropped.
        /// </summary>
        private IAsyncEnumerable<ListItem> GetListItemsAsync(string siteId, List list,
            CancellationToken? token = null)
        {
            async IAsyncEnumerable<ListItem> GetItemsAsync(IListItemsCollectionPage collectionPage,
                HashSet<string> returnedIds)
            {
                foreach (var item in collectionPage.CurrentPage)
                {
                    // Keeps only the fields whose key is a column name of the list. This is what
                    // is compared, sent as the Title and serialized.
                    var filteredDictionary = item.Fields.AdditionalData
                        .Where(c => list.Columns.Any(d => d.Name == c.Key))
                        .ToDictionary(pair => pair.Key, pair => pair.Value);
                    item.Fields.AdditionalData = filteredDictionary;
                    // The id set is shared across all pages, so an item returned again on a later
                    // page is skipped with a warning. It uses the default case-sensitive comparer.
                    if (returnedIds.Add(item.SharepointIds.ListItemUniqueId) == false)
                    {
                        _featureHelper.Logger.WarningWithSource("GraphApi returned object more than once: {id}",
                            nameof(ListBackupFeature), nameof(GetListItemsAsync),
                            item.SharepointIds.ListItemUniqueId);
                        continue;
                    }

                    yield return item;
                }
            }

            return GetListItemsAsyncInt();

            async IAsyncEnumerable<ListItem> GetListItemsAsyncInt()
            {
                _featureHelper.Logger.Debug("Method: {@methodName}", "GetListItemsAsync");

                // sharepointIds must be expanded. ListItemUniqueId, SiteUrl and ListId are read
                // from it all through the backup.
                var options = new List<QueryOption>{new("expand", "sharepointIds")};
                var returnedIds = new HashSet<string>();

                var resultRequest = await _graphClient.Sites[siteId].Lists[list.Id].Items
                    .Request(options)
                    .GetAsync(token ?? CancellationToken.None);

                var resultCollectionPage = resultRequest;

                await foreach (var result in GetItemsAsync(resultCollectionPage, returnedIds))
                {
                    yield return result;
                }

                // Follows NextPageRequest until the service stops returning one, yielding each
                // page as it arrives.
                while (resultCollectionPage.NextPageRequest != null)
                {
                    resultCollectionPage =
                        await resultCollectionPage.NextPageRequest.GetAsync(token ?? CancellationToken.None);

                    await foreach (var result in GetItemsAsync(resultCollectionPage, returnedIds))
                    {
                        yield return result;
                    }
                }
            }
        }
    }
    #endregion
}

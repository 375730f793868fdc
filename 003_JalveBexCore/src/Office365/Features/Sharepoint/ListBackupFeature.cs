/*
 * Backs up the non-library lists of a SharePoint site, and their items, as protected objects on a
 * cloud backup service. BackupListsAsync restores the site's "lists" container and reconciles one
 * child container per cloud list in SynchronizeListContainersStructureAsync. For each list it then
 * removes protected items that are gone from the source and builds Add and Update entries by
 * comparing unique ids and modification times in Unix milliseconds. BackupListItemsAsync sends
 * those entries in chunks: metadata registration, JSON staging with attachments, then
 * confirmation. Per-item failures are recorded through the helper's error handler and give a
 * not-backed-up result, while exceptions that TaskStateHandler flags as interrupting are rethrown.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Infrastructure.Collections;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Newtonsoft.Json;
using Serilog;
using FileMetadataRequest = JalveBex.Core.Selridor.DTO.Request.FileMetadataRequest;
using ChangeType = Microsoft.SharePoint.Client.ChangeType;
using Site = Microsoft.Graph.Site;

// ReSharper disable StringLiteralTypo

namespace JalveBex.Core.Office365.Features.Sharepoint
{
    public sealed partial class ListBackupFeature : IAsyncDisposable
    {
        #region Fields
        /// <summary>
        /// REST client for the backup service; it registers item metadata, confirms staged files
        /// and deletes protected objects by external id.
        /// </summary>
        private readonly IPublicCloudRestService _selridorRestService;
        /// <summary>
        /// Source side: reads the site's lists and fetches attachment files for list items.
        /// </summary>
        private readonly ISharePointProvider _sharePointProvider;
        /// <summary>
        /// Set at the start of each BackupListsAsync call and read only there, to find the root
        /// "lists" container when a full backup is forced.
        /// </summary>
        private string _rootPath;
        /// <summary>
        /// Shared helper for container create, update, remove and restore calls, progress counters,
        /// logging and error recording.
        /// </summary>
        private readonly FeatureHelper _featureHelper;
        #endregion


        #region Properties
        /// <summary>
        /// Writes each item's serialized JSON to staging under the guids from its metadata response
        /// and supplies the staged file name.
        /// </summary>
        private IStageProvider StageProvider { get; set; }
        #endregion


        #region Con-/Destructors
        /// <summary>
        /// Stores the collaborators only; no calls are made until BackupListsAsync runs.
        /// </summary>
        public ListBackupFeature(IPublicCloudRestService selridorRestService,
            ISharePointProvider sharePointProvider, IStageProvider stageProvider,
            FeatureHelper featureHelper)
        {
            _featureHelper = featureHelper;
            _selridorRestService = selridorRestService;
            _sharePointProvider = sharePointProvider;
            StageProvider = stageProvider;
        }


        #region Methods - Dispose
        /// <summary>
        /// Nothing is owned that needs releasing, so disposal completes at once.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return new ValueTask(Task.CompletedTask);
        }
        #endregion
        #endregion


        #region Methods
        /// <summary>
        /// Entry point per site. Container structure is reconciled before any items are handled,
        /// because items are matched to their parent container by list id or title, and a list
        /// without a live container is skipped entirely.
        /// </summary>
        internal async Task BackupListsAsync(ISharePointCloudTask taskDetails, Site site,
            ProtectedObjectDetails restoredSharePointContainer)
        {
            try
            {
                // Builds the path of the site container, for example Path "/sites/a/" and Name "b"
                // give "/sites/a/b"; a null Path interpolates as empty, giving "/b".
                _rootPath = $"{restoredSharePointContainer.Path?.TrimEnd('/')}/{restoredSharePointContainer.Name}";
                // Gets the "lists" container under the site container; every list container is
                // created below it.
                var restoreContainer = await _featureHelper.RestoreContainerAsync(taskDetails,
                    restoredSharePointContainer, "lists", ProtectedObjectType.SHAREPOINT_LIST);
                // A container marked deleted is patched back to live before use, so the rest of
                // the run works against a live parent.
                if (restoreContainer.Deleted)
                {
                    var patchRequest = new ProtectedObjectsPatchRequest
                    {
                        Deleted = false, ExternalSourceId = restoreContainer.ExternalSourceId
                    };
                    restoreContainer = await _featureHelper.UpdateContainerAsync(taskDetails, restoreContainer.Guid,
                        patchRequest, restoreContainer.Path);
                }

                // Loads the existing non-deleted list containers under the lists container.
                var protectedContainers = await _featureHelper
                    .GetSynchronizedContainersAsync(restoreContainer, ProtectedObjectType.SHAREPOINT_LIST, token: taskDetails.CancellationSource.Token)
                    .Where(c => c.Deleted == false)
                    .ToListAsync();

                // On a forced full backup only the root "lists" container is kept. The sync step
                // then removes nothing and finds no container for any cloud list, so every list
                // goes through container creation.
                if (taskDetails.Options.ForceFullBackup)
                {
                    protectedContainers = new List<ProtectedObjectDetails>(protectedContainers.Where(c =>
                        c.Path == _rootPath && c.Name == "lists"));
                }

                // The document libraries, the Site Pages library among them, are backed up by their
                // own parts of the site backup.
                var cloudSourceList =
                    (await _sharePointProvider.GetListsAsync(site.WebUrl))
                        .Where(list => list.Template != Microsoft.SharePoint.Client.BaseType.DocumentLibrary)
                        .ToList();
                // Returns the working set of list containers after removals, creations and
                // updates; containers whose create or update failed are missing from it.
                var synchronizedContainers = await SynchronizeListContainersStructureAsync(protectedContainers,
                    cloudSourceList, taskDetails);

                List<ProtectedObjectDetails> protectedListItems;

                if (taskDetails.Options.ForceFullBackup == false)
                {
                    // Loads every live protected list item under the lists container, across all
                    // lists, to diff against the source.
                    protectedListItems = await _featureHelper
                        .GetSynchronizedContainersAsync(restoreContainer, ProtectedObjectType.SHAREPOINT_LIST_ITEM, token: taskDetails.CancellationSource.Token)
                        .Where(c => c.Deleted == false)
                        .ToListAsync();
                }
                else
                {
                    // With a forced full backup this stays empty, so no deletions or updates are
                    // found and every source item becomes an Add.
                    protectedListItems = new List<ProtectedObjectDetails>();
                }

                // Case-insensitive set of already protected item ids, used to decide which source
                // items are new.
                var protectedListItemIds = new HashSet<string>(protectedListItems.Select(s => s.ExternalSourceId),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var list in cloudSourceList)
                {
                    // Source rows of this list, with repeated unique ids already dropped by
                    // GetListItems.
                    var listItemsSource = GetListItems(list).ToList();
                    var listItemsSourceIds = new HashSet<string>(listItemsSource.Select(s => s.ItemUniqueId), StringComparer.OrdinalIgnoreCase);
                    // A container matches the list by external id or by title, so a container
                    // whose stored id differs but whose title matches is still used.
                    var parentContainer = synchronizedContainers.FirstOrDefault(protectedObject =>
                        (protectedObject.ExternalSourceId == list.Id.ToString() || protectedObject.Name == list.Title) &&
                        protectedObject.Deleted == false);
                    // Lists without a live container are skipped, so their items are neither
                    // deleted nor backed up in this run.
                    if (parentContainer != null)
                    {
                        //Clean invalid list items
                        var deletedListItemIds = await protectedListItems
                            .ToAsyncEnumerable()
                            .Where(protectedListItem =>
                                protectedListItem.ParentGuid == parentContainer.Guid &&
                                listItemsSourceIds.Contains(protectedListItem.ExternalSourceId) == false)
                            .SelectAwait(async protectedListItem =>
                            {
                                // No list item is passed, so the object is deleted by the
                                // protected item's own ExternalSourceId.
                                if (await RemoveItem(taskDetails, protectedListItem) == false)
                                {
                                    _featureHelper.Logger.Information(
                                        "{ListType} '{ExternalSourceId}', action '{Action}', status failed",
                                        ListType.SHAREPOINT_LIST_ITEM,
                                        protectedListItem?.ExternalSourceId, ChangeType.DeleteObject);
                                    return null;
                                }

                                _featureHelper.Logger.Information(
                                    "{ListType} '{ExternalSourceId}', action '{Action}', status completed",
                                    ListType.SHAREPOINT_LIST_ITEM,
                                    protectedListItem?.ExternalSourceId ?? "", ChangeType.DeleteObject);
                                // Counts one processed item for each successful removal.
                                _featureHelper.SetProgress(taskDetails,
                                    diagnosticsCounter: new Counter(1, null, null));
                                return protectedListItem;
                            })
                            .Where(listItem => listItem != null)
                            .ToListAsync();

                        // Source items whose id is not among the protected ids become Add entries;
                        // the set holds ids from every list, not only this one.
                        var deletedListItems = listItemsSource
                            .Where(cloudListItem =>
                                protectedListItemIds.Contains(cloudListItem.ItemUniqueId) == false)
                            .Select(listItem => new DetailsBackupListItem(listItem, ChangeType.Add, parentContainer));

                        // Source items already protected whose modification time differs from the
                        // stored version become Update entries. The id comparison here is
                        // case-sensitive, unlike the id set above.
                        var updatedListItems = listItemsSource
                            .Where(cloudListItem => protectedListItems.Any(protectedListItem =>
                            {
                                var result = cloudListItem.ItemUniqueId == protectedListItem.ExternalSourceId;
                                if (result)
                                {
                                    // An item without a modification time is never treated as
                                    // updated.
                                    if (cloudListItem.LastModifiedDateTime.HasValue == false)
                                    {
                                        return false;
                                    }

                                    // Converts the UTC time to Unix milliseconds; for example 1500
                                    // against a stored LastWriteDate of 1000 makes an Update,
                                    // while 1000 against 1000 does not.
                                    var lastModifiedDateTime = cloudListItem.LastModifiedDateTime.Value.UtcDateTime;
                                    var exLastModifiedDateTime =
                                        new DateTimeOffset(lastModifiedDateTime).ToUnixTimeMilliseconds();
                                    result = exLastModifiedDateTime != protectedListItem.LastVersion.LastWriteDate;
                                }

                                return result;
                            }))
                            .Select(listItem => new DetailsBackupListItem(listItem, ChangeType.Update, parentContainer));

                        // Add entries come first, then Update entries, before chunking.
                        var allListItems = deletedListItems.Concat(updatedListItems).ToList();

                        // The total combines the entries to send with the items already removed
                        // above.
                        _featureHelper.SetProgress(taskDetails, totalObjects:
                            allListItems.Count + deletedListItemIds.Count());

                        // Enumerating the stream is what runs the chunks; the per-item results are
                        // collected only to drive it.
                        await BackupListItemsAsync(allListItems, taskDetails, parentContainer)
                            .ToListAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged with the feature and method name and rethrown, so any failure outside the
                // per-item handlers aborts the whole list backup.
                _featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception",
                    nameof(ListBackupFeature), nameof(BackupListsAsync));
                throw;
            }
        }
        /// <summary>
        /// Aligns the child containers of "lists" with the cloud lists: removes containers that
        /// match no list, creates missing ones and refreshes changed ones. The result is the
        /// mutated working set rather than the per-list results.
        /// </summary>
        private async Task<List<ProtectedObjectDetails>> SynchronizeListContainersStructureAsync(
            IReadOnlyCollection<ProtectedObjectDetails> protectedContainers, IReadOnlyCollection<ListDefinition> cloudList,
            ISharePointCloudTask taskDetails)
        {
            // Works on a copy of the containers so that removals and additions during the sync do
            // not touch the caller's collection.
            var workingContainers = new LockingList<ProtectedObjectDetails>(protectedContainers);

            // First throws if no container named "lists" is present, so the input must contain the
            // root container.
            var parent = workingContainers.First(v => v.Name == "lists");

            //Remove from system old containers
            foreach (var protectedObject in
                     workingContainers.Where(protectedObject => protectedObject.Guid != parent.Guid && (cloudList.FirstOrDefault(c => protectedObject.ExternalSourceId == c.Id.ToString() || protectedObject.Name == c.Title) == null)).ToList())
            {
                // Iterates a snapshot made by ToList, so removing from workingContainers inside
                // the loop does not disturb the enumeration.
                _featureHelper.SetProgress(taskDetails, null, null, 1);

                // A failed removal is logged as an error, but the container is still dropped from
                // the working set below.
                if (await _featureHelper.RemoveContainerAsync(taskDetails, protectedObject) == false)
                {
                    _featureHelper.Logger.Error(
                        "{ListType} '{ListId}', action '{Action}'', status failed",
                        ListType.SHAREPOINT_LIST,
                        protectedObject.ExternalSourceId, ChangeType.DeleteObject);
                }

                _featureHelper.Logger.Information("{ListType} '{ExternalSourceId}', action '{Action}', status completed",
                    ListType.SHAREPOINT_LIST,
                    protectedObject?.ExternalSourceId ?? "", ChangeType.DeleteObject);
                // Counts one processed container.
                _featureHelper.SetProgress(taskDetails,
                    diagnosticsCounter: new Counter(null, 1));
                workingContainers.Remove(protectedObject);
            }

            //Generate new backup containers
            await cloudList.ToAsyncEnumerable()
                .SelectAwait(async list =>
                {
                    // Same id-or-title match as in BackupListsAsync, run against the set left
                    // after removals.
                    var container = workingContainers.FirstOrDefault(c =>
                        c.ExternalSourceId == list.Id.ToString() || c.Name == list.Title);

                    // Converts the list's modification time to Unix milliseconds, the unit stored
                    // in LastVersion.LastWriteDate.
                    var date = list.LastModifiedDateTime.Value.UtcDateTime;
                    var lastWriteTime = new DateTimeOffset(date).ToUnixTimeMilliseconds();

                    if (container == null)
                    {
                        _featureHelper.SetProgress(taskDetails, null, null, 1);
                        // The list settings are stored as JSON under the key "ListMetadata" in the
                        // container metadata.
                        var metadataDictionary = new Dictionary<string, object>
                        {
                            ["ListMetadata"] = CreateMetadata(list)
                        };
                        // The list id becomes the container's ExternalSourceId;
                        // SaveFilesToFileSystem later parses it back to a Guid to fetch
                        // attachments.
                        var newContainer =
                            await _featureHelper.CreateContainer(taskDetails, parent, list.Title, lastWriteTime,
                                ProtectedObjectType.SHAREPOINT_LIST, list.Id.ToString(), JsonConvert.SerializeObject(metadataDictionary));

                        if (newContainer != null)
                        {
                            _featureHelper.Logger.Information(
                                "{ListType} '{ExternalSourceId}', action '{Action}', status completed",
                                ListType.SHAREPOINT_LIST,
                                newContainer.ExternalSourceId,
                                ChangeType.Add);
                            _featureHelper.SetProgress(taskDetails,
                                diagnosticsCounter: new Counter(null, 1));

                            // Adding the new container lets BackupListsAsync find it as the parent
                            // for this list's items.
                            workingContainers.Add(newContainer);
                            return (new ResultBackupList(newContainer, ChangeType.Add, true));
                        }

                        // When creation returns null the list gets no container, so its items are
                        // skipped later.
                        _featureHelper.Logger.Information(
                            "{ListType} '{ExternalSourceId}', action '{Action}', status failed",
                            ListType.SHAREPOINT_LIST,
                            list.Id, ChangeType.Add);
                    }
                    else if (list.LastModifiedDateTime.HasValue && lastWriteTime != container.LastVersion.LastWriteDate)
                    {
                        _featureHelper.SetProgress(taskDetails, null, null, 1);

                        // A title that differs, ignoring case, means the list was matched by id
                        // under a new name, so the container is deleted and created again under
                        // the new title.
                        if (container.Name.Equals(list.Title, StringComparison.InvariantCultureIgnoreCase) == false)
                        {
                            if (await _featureHelper.RemoveContainerAsync(taskDetails, container) == false)
                            {
                                // If removal fails, the old container stays in the working set and
                                // the list is left unchanged.
                                return null;
                            }

                            _featureHelper.Logger.Information(
                                "{ListType} '{ExternalSourceId}', action '{Action}', status completed",
                                ListType.SHAREPOINT_LIST,
                                container.ExternalSourceId, ChangeType.DeleteObject);

                            workingContainers.Remove(container);

                            var newContainer =
                                await _featureHelper.CreateContainer(taskDetails, parent, list.Title,
                                    lastWriteTime, ProtectedObjectType.SHAREPOINT_LIST, list.Id.ToString(),
                                    JsonConvert.SerializeObject(new Dictionary<string, object>
                                    {
                                        ["ListMetadata"] = CreateMetadata(list)
                                    }));
                            // If the old container was removed but creation failed, the list has
                            // no container and its items are skipped.
                            if (newContainer == null)
                            {
                                return null;
                            }

                            workingContainers.Add(newContainer);
                            _featureHelper.Logger.Information(
                                "{ListType} '{ExternalSourceId}', action '{Action}', status completed",
                                ListType.SHAREPOINT_LIST,
                                newContainer.ExternalSourceId, ChangeType.Add);
                            _featureHelper.SetProgress(taskDetails,
                                diagnosticsCounter: new Counter(null, 1));
                        }
                        else
                        {
                            // Same title: the existing container is patched with the new write
                            // time and refreshed list metadata.
                            var patchRequest =
                                new ProtectedObjectsPatchRequest
                                {
                                    LastWriteTime = lastWriteTime,
                                    Metadata = JsonConvert.SerializeObject(new Dictionary<string, object>
                                    {
                                        ["ListMetadata"] = CreateMetadata(list)
                                    })
                                };

                            // Removed before the update and re-added only on success, so a failed
                            // update leaves the list without a container in the result.
                            workingContainers.Remove(container);
                            var updatedContainer = await _featureHelper.UpdateContainerAsync(taskDetails,
                                container.Guid,
                                patchRequest, container.Path);
                            if (updatedContainer != null)
                            {
                                _featureHelper.Logger.Information(
                                    "{ListType} '{ExternalSourceId}', action '{Action}', status completed",
                                    ListType.SHAREPOINT_LIST,
                                    updatedContainer.ExternalSourceId, ChangeType.Update);
                                _featureHelper.SetProgress(taskDetails,
                                    diagnosticsCounter: new Counter(null, 1));

                                workingContainers.Add(updatedContainer);

                                return (new ResultBackupList(updatedContainer, ChangeType.Update, true));
                            }
                            _featureHelper.Logger.Information(
                                "{ListType} '{ExternalSourceId}', action '{Action}', status failed",
                                ListType.SHAREPOINT_LIST,
                                list.Id, ChangeType.Update);
                        }
                    }

                    return null;
                })
                .Where(list => list != null)
                .ToListAsync();

            // Returns a snapshot of the working set, which is what BackupListsAsync matches items
            // against.
            return workingContainers.ToList();
        }

        /// <summary>
        /// Items are handled in chunks of 25. Each chunk makes its own metadata, staging and
        /// confirmation round trip.
        /// </summary>
        internal IAsyncEnumerable<ResultBackupListItem> BackupListItemsAsync(
            List<DetailsBackupListItem> sourceListItemsList, ISharePointCloudTask taskDetails,
            ProtectedObjectDetails container)
        {
            // Splits the entries into chunks; for example 60 entries give chunks of 25, 25 and 10.
            // Chunks run one after another as the caller enumerates, since the sequence is lazy.
            var chunks = sourceListItemsList.Buffer(25);
            return chunks.ToAsyncEnumerable()
                .SelectMany(chunk => ExecuteListFileOnFileSystem(chunk.ToList(), taskDetails, container));
        }

        /// <summary>
        /// Order per chunk: deletions first, then metadata registration, then staging and
        /// confirming. Staging needs the version returned by the metadata call, and confirmation
        /// needs the staged result.
        /// </summary>
        private async IAsyncEnumerable<ResultBackupListItem> ExecuteListFileOnFileSystem(
            List<DetailsBackupListItem> executeListItems, ISharePointCloudTask taskDetails,
            ProtectedObjectDetails container)
        {
            {
                // Add and Update entries go to the metadata path, DeleteObject entries go to
                // deletion, and NoChange entries are dropped. From BackupListsAsync only Add and
                // Update entries arrive.
                var listItems = executeListItems.Where(w => w.Action is not ChangeType.NoChange and not ChangeType.DeleteObject)
                    .ToList();

                var deletedListItemIds = executeListItems.Where(w => w.Action == ChangeType.DeleteObject);

                // Deletions are streamed to the caller before any metadata call is made for the
                // chunk.
                await foreach (var result in deletedListItemIds
                    .ToAsyncEnumerable().SelectAwait(async deleteItem => await DeleteListItemAsync(taskDetails, deleteItem)))
                {
                    if (result.BackedUp)
                    {
                        // Progress counts only deletions that succeeded; failed ones are still
                        // yielded with BackedUp false.
                        _featureHelper.SetProgress(taskDetails, diagnosticsCounter: new Counter(1));
                    }
                    yield return result;
                }

                // Every entry comes back with a metadata response attached; duplicates and
                // failures carry one marked not valid.
                var decoratedListItemsList =
                    await SendMetadataFiles(listItems, container, taskDetails.CancellationSource.Token);

                // Items are staged one at a time, each carrying forward the guids needed for
                // confirmation.
                var addOrUpdateListItems = await decoratedListItemsList.ToAsyncEnumerable()
                    .SelectAwait(async files => await SaveFilesToFileSystem(files, taskDetails)).ToListAsync();

                // One confirmation call covers the whole chunk.
                var resultSavedListItemsToFileSystem =
                    await SendConfirmationSavedFiles(addOrUpdateListItems, taskDetails.CancellationSource.Token);

                // Each item is logged as completed or failed and yielded in the order of the
                // confirmation results.
                foreach (var result in resultSavedListItemsToFileSystem)
                {
                    if (result.BackedUp)
                    {
                        _featureHelper.SetProgress(taskDetails, diagnosticsCounter: new Counter(1));
                        _featureHelper.Logger.Information(
                            "{ListType} '{ListItemUniqueId}', action '{Action}', status 'completed'",
                            ListType.SHAREPOINT_LIST_ITEM, result.ListItem.ItemUniqueId, result.Action);
                    }
                    else
                    {
                        _featureHelper.Logger.Information(
                            "{ListType} '{ListItemUniqueId}', action '{Action}', status 'failed'",
                            ListType.SHAREPOINT_LIST_ITEM, result.ListItem.ItemUniqueId, result.Action);
                    }
                    yield return result;
                }

            }
        }

        /// <summary>
        /// Deletes the item by its ItemUniqueId, because the list item is passed to RemoveItem
        /// alongside the parent.
        /// </summary>
        private async Task<ResultBackupListItem> DeleteListItemAsync(
            ISharePointCloudTask taskDetails,
            DetailsBackupListItem deleteListItem)
        {
            try
            {
                var result = await RemoveItem(taskDetails, deleteListItem.Parent, deleteListItem.ListItem);
                return new ResultBackupListItem(deleteListItem.ListItem, deleteListItem.Action,
                    result);
            }
            catch (Exception ex)
            {
                // Cancellation-type exceptions propagate; anything else is recorded against the
                // item id and returned as not backed up.
                if (TaskStateHandler.ShouldInterruptTask(ex))
                {
                    throw;
                }

                _featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception",
                    nameof(ListBackupFeature), nameof(DeleteListItemAsync));
                _featureHelper.ErrorHandler.SetError(deleteListItem.ListItem.ItemUniqueId, ex);
                return new ResultBackupListItem(deleteListItem.ListItem, deleteListItem.Action,
                    false);
            }
        }

        /// <summary>
        /// Registers metadata for one chunk and pairs each entry with its response. Each unique id
        /// is registered once.
        /// </summary>
        private async Task<List<DetailsBackupListItem>> SendMetadataFiles(List<DetailsBackupListItem> decoratedListItemsList,
            ProtectedObjectDetails container, CancellationToken cancellationToken)
        {
            try
            {
                // Groups by unique id with the default case-sensitive comparer and keeps the
                // newest entry first; a null time sorts last in descending order. A group of one
                // has an empty Duplicates array.
                var grouped = decoratedListItemsList.GroupBy(g => g.ListItem.ItemUniqueId).Select(s =>
                    {
                        var items = s.OrderByDescending(o => o.ListItem.LastModifiedDateTime).ToArray();
                        return new { Item = items[0], Duplicates = items[1..] };
                    }
                ).ToList();

                // Older duplicates get a not-valid response without being sent. For example, three
                // entries with the same id give one request and two skipped results.
                var results = grouped
                    .SelectMany(s => s.Duplicates)
                    .Select(s =>
                    {
                        _featureHelper.Logger.Warning("Skip send metadata for duplicate {item}", s.ListItem.ItemUniqueId);
                        return new DetailsBackupListItem(s.ListItem, s.Action, s.Parent, NotValid(s.ListItem.ItemUniqueId));
                    })
                    .ToList();
                // Keys are unique after grouping, so ToDictionary cannot fail on duplicate keys
                // here.
                var tmp = grouped.Select(s => s.Item)
                    .ToDictionary(d => d.ListItem.ItemUniqueId);

                // Each request names the file "<ItemUniqueId>.json" under the list container. It
                // carries the modification time in Unix milliseconds, or null, and the Title
                // column when one exists.
                var metadataFiles = tmp.Values
                    .Select(item =>
                        new FileMetadataRequest(item.ListItem.ItemUniqueId,
                            $"{item.ListItem.ItemUniqueId}.json",
                            container.Guid, ProtectedObjectType.SHAREPOINT_LIST_ITEM, string.Empty,
                            item.ListItem.LastModifiedDateTime?.ToUnixTimeMilliseconds(),
                            null, new ListItemMetadata
                            {
                                Title= item.ListItem.Columns.TryGetValue(ColumnNameList.Title, out var title) ?
                                        title?.ToString() : null
                            }))
                    .ToList();

                await foreach (var result in _selridorRestService.SendMetadataFilesAsync(metadataFiles, cancellationToken))
                {
                    // The service must echo the ExternalSourceId exactly as sent; otherwise the
                    // indexer throws and the catch below marks the whole chunk not valid.
                    var item = tmp[result.ExternalSourceId];
                    results.Add(new DetailsBackupListItem(item.ListItem, item.Action, item.Parent, result));
                }

                return results;
            }
            catch (Exception ex)
            {
                if (TaskStateHandler.ShouldInterruptTask(ex))
                {
                    throw;
                }

                _featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception",
                    nameof(ListBackupFeature), nameof(SendMetadataFiles));
                // A non-interrupting failure records the error for every entry and returns all of
                // them not valid, so nothing from this chunk is staged.
                return decoratedListItemsList.Select(s =>
                {
                    _featureHelper.ErrorHandler.SetError(s.ListItem.ItemUniqueId, ex);
                    return new DetailsBackupListItem(s.ListItem, s.Action, s.Parent, NotValid(s.ListItem.ItemUniqueId));
                }).ToList();
            }

            // Builds a response marked not valid with empty guids, which later stops staging for
            // that item.
            static FileMetadataResponse NotValid(string externalSourceId) => new()
            {
                IsValid = false,
                ExternalSourceId = externalSourceId,
                ProtectedObjectGuid = string.Empty,
                ProtectedObjectVersionGuid = string.Empty
            };
        }

        /// <summary>
        /// Serializes one item, with its attachment files when the Attachments column is true, to
        /// UTF-8 JSON and stages it against the guids from its metadata response.
        /// </summary>
        private async Task<StageBackupListItem> SaveFilesToFileSystem(
            DetailsBackupListItem decoratedListItem, ISharePointCloudTask taskDetails)
        {
            var metadata = decoratedListItem.MetadataResponse;
            try
            {
                // Items without valid metadata have nothing to stage against. They are passed on
                // as not backed up.
                if (metadata == null || metadata.IsValid == false)
                {
                    // Returned with null guids, so SendConfirmationSavedFiles leaves it out of the
                    // confirmation call and reports it as not backed up.
                    return new StageBackupListItem(decoratedListItem.ListItem, decoratedListItem.Action, false,
                        null, null, null, 0);
                }

                List<AttachmentListItemFile> listAttachmentFiles = null;

                // Attachments are fetched only when the column is present and true; otherwise the
                // serialized item carries a null attachment list.
                if (decoratedListItem.ListItem.Columns.TryGetValue(ColumnNameList.Attachments, out var attachments) &&
                    (bool) attachments)
                {
                    // The parent container's ExternalSourceId holds the list id, set when the
                    // container was created, so it parses as the list Guid.
                    listAttachmentFiles = await _sharePointProvider.GetAttachmentFilesForListItem(
                        Guid.Parse(decoratedListItem.Parent.ExternalSourceId), decoratedListItem.ListItem.Id.ToString()).ToListAsync();
                }


                var attachmentJsonString = JsonConvert.SerializeObject(
                    new SharePointListItem(decoratedListItem.ListItem, listAttachmentFiles));
                var bytes = Encoding.UTF8.GetBytes(attachmentJsonString);

                // A zero-length body is staged from Stream.Null rather than an empty MemoryStream.
                var stream = bytes.Length > 0 ? new MemoryStream(bytes) : Stream.Null;
                // Disposes the stream after staging, whether SaveAsync completes or throws.
                await using var _ = stream;
                await StageProvider.SaveAsync(stream, metadata, null,
                    taskDetails.CancellationSource.Token);
                // Adds the staged byte count to the transferred size, for example 2048 for a
                // 2048-byte JSON body.
                _featureHelper.SetProgress(taskDetails, bytes.Length);
                // On success the result carries both guids, the staged file name and the byte
                // count that confirmation needs.
                return new StageBackupListItem(decoratedListItem.ListItem, decoratedListItem.Action, true,
                    metadata.ProtectedObjectGuid, metadata.ProtectedObjectVersionGuid,
                    StageProvider.GetStageFilename(metadata.ProtectedObjectGuid, metadata.ProtectedObjectVersionGuid), bytes.Length);
            }
            catch (InvalidFileSizeException)
            {
                _featureHelper.Logger.Error(
                    $"Files size don't match. File details: Name={{ListItemUniqueId}}.json, Guid={{Guid}}, Id={{ListItemUniqueId}}",
                    decoratedListItem.ListItem.ItemUniqueId,
                    metadata?.ProtectedObjectGuid,
                    decoratedListItem.ListItem.ItemUniqueId);
                // A size mismatch keeps the guids, so the item is still sent for confirmation, but
                // it stays not backed up because BackedUp is false.
                return new StageBackupListItem(decoratedListItem.ListItem, decoratedListItem.Action, false,
                    metadata?.ProtectedObjectGuid, metadata?.ProtectedObjectVersionGuid, null, 0);
            }
            catch (DeviceOutOfSpaceException)
            {
                // Out-of-space is rethrown before the general handler and aborts the backup.
                throw;
            }
            catch (Exception ex)
            {
                if (TaskStateHandler.ShouldInterruptTask(ex))
                {
                    throw;
                }

                _featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception",
                    nameof(ListBackupFeature), nameof(SaveFilesToFileSystem));
                _featureHelper.ErrorHandler.SetError(decoratedListItem.ListItem.ItemUniqueId, ex);
                // Other failures keep the guids as well, so the item is still part of the
                // confirmation call.
                return new StageBackupListItem(decoratedListItem.ListItem, decoratedListItem.Action, false,
                    metadata?.ProtectedObjectGuid, metadata?.ProtectedObjectVersionGuid, null, 0);
            }
        }

        /// <summary>
        /// Confirms the staged versions of one chunk and turns each staged entry into a final
        /// result.
        /// </summary>
        private async Task<List<ResultBackupListItem>> SendConfirmationSavedFiles(
           List<StageBackupListItem> resultSavedListItemsList, CancellationToken cancellationToken)
        {
            try
            {
                // An item goes to confirmation when it has a version, staged or not; the others
                // are returned directly with their current state.
                var resultSavedListItemsToConfirmation = resultSavedListItemsList
                    .Where(savedListItem => !string.IsNullOrEmpty(savedListItem.VersionGuid))
                    .ToList();
                // With nothing to confirm no call is made and the not-found list is empty.
                var notFound = resultSavedListItemsToConfirmation.Count == 0
                    ? new List<string>()
                    : await _selridorRestService.SendConfirmationSavedFilesToFileSystemAsync(
                        resultSavedListItemsToConfirmation.Select(c => c.ToConfirmationSaveFileRequest()).ToList(), cancellationToken);

                // An item counts as backed up only if staging succeeded and the service did not
                // report its version guid as not found. For example, A (v1) and B (v2) staged with
                // v2 not found give A true and B false.
                return resultSavedListItemsList
                    .Select(s => new ResultBackupListItem(s.ListItem, s.Action, s.BackedUp && !notFound.Contains(s.VersionGuid))).ToList();
            }
            catch (Exception ex)
            {
                if (TaskStateHandler.ShouldInterruptTask(ex))
                {
                    throw;
                }

                _featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception",
                    nameof(ListBackupFeature), nameof(SendConfirmationSavedFiles));
                // If confirmation fails for a non-interrupting reason, every item in the chunk is
                // recorded as an error and reported as not backed up.
                return resultSavedListItemsList.Select(s =>
                {
                    _featureHelper.ErrorHandler.SetError(s.ListItem.ItemUniqueId, ex);
                    return new ResultBackupListItem(s.ListItem, s.Action, false);
                }).ToList();
            }
        }

        /// <summary>
        /// Deletes by external id. A container is deleted by its ExternalSourceId, and a list item
        /// by its ItemUniqueId when one is passed. Returns false on failure and throws only on
        /// cancellation.
        /// </summary>
        [SuppressMessage("ReSharper", "IdentifierTypo")]
        private async Task<bool> RemoveItem(ISharePointCloudTask taskDetails, ProtectedObjectDetails container,
            ListItemsRow listItem = null)
        {
            // With no list item given, the container's ExternalSourceId is used, which is how
            // BackupListsAsync deletes protected items directly.
            var externalId = listItem == null ? container.ExternalSourceId : listItem.ItemUniqueId;

            try
            {
                await _selridorRestService.DeleteProtectedObjectByExternalIdAsync(externalId,
                    taskDetails.CancellationSource.Token);
                return true;
            }
            catch (Exception ex)
            {
                if (TaskStateHandler.ShouldInterruptTask(ex))
                {
                    throw;
                }

                // Logged only as a warning; callers decide how to report the false result.
                _featureHelper.Logger.Warning(ex, "Can't delete object with externalId '{id}'", externalId);
                return false;
            }
        }

        /// <summary>
        /// Copies the list settings that are stored as JSON on the list container; the template
        /// base type is kept as its enum name.
        /// </summary>
        private ListMetadata CreateMetadata(ListDefinition list)
        {
            return new ListMetadata
            {
                Description = list.Description,
                Name = list.Title,
                ContentTypesEnabled = list.ContentTypesEnabled,
                Hidden = list.Hidden,
                Template = list.Template.ToString(),
                ListTemplateType = list.TemplateType,
                TemplateFeatureId = list.TemplateFeatureId,
                ShowInSiteNavigation = list.ShowInSiteNavigation,
            };
        }

        /// <summary>
        /// Returns the rows of one list; repeat unique ids are dropped.
        /// </summary>
        private IEnumerable<ListItemsRow> GetListItems(ListDefinition list)
        {
            // Logs at debug level on each call, before the rows are read.
            _featureHelper.Logger.Debug("Method: {@methodName}", "GetListItemsAsync");

            // The id set uses the default case-sensitive comparer, so an item returned again is
            // skipped with a warning.
            var returnedIds = new HashSet<string>();
            foreach (var item in list.ItemsRow)
            {
                // HashSet.Add returns false for an id already seen, so only the first row with
                // each id is yielded.
                if (returnedIds.Add(item.ItemUniqueId) == false)
                {
                    _featureHelper.Logger.WarningWithSource("SharePoint returned object more than once: {id}",
                        nameof(ListBackupFeature), nameof(GetListItems), item.ItemUniqueId);
                    continue;
                }

                yield return item;
            }
        }
    }
    #endregion
}

using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
    /// <summary>
    /// Restores the backed-up lists of a site and their items, as the list backup wrote them: a list
    /// container (its external id the list's id, its metadata the list's settings) with one staged
    /// item (fields and attachments) per row. A list that is gone is made again from its settings; an
    /// item is matched by its id in the list and left as it is unless the task overwrites.
    /// </summary>
    public sealed class ListRestoreFeature : IAsyncDisposable
    {
        /// <summary>The list template type of a custom list, for a list whose settings were not backed up.</summary>
        private const int GenericListTemplateType = 100;

        private readonly ISharePointProvider _sharePointProvider;
        private readonly IPublicCloudRestService _cloudRestService;
        private readonly IStageProvider _stageProvider;
        private readonly FeatureHelper _featureHelper;

        // The list backup keeps a team site's lists as a site's, so a team's restore reads the same types.
        private ProtectedObjectType ListType => ProtectedObjectType.SHAREPOINT_LIST;

        private ProtectedObjectType ListItemType => ProtectedObjectType.SHAREPOINT_LIST_ITEM;

        public ListRestoreFeature(ISharePointProvider sharePointProvider, GraphServiceClient graphClient,
            IPublicCloudRestService cloudRestService, IStageProvider stageProvider, FeatureHelper featureHelper,
            Configuration configuration, bool teamsRestoreFeature = false)
        {
            _sharePointProvider = sharePointProvider;
            _cloudRestService = cloudRestService;
            _stageProvider = stageProvider;
            _featureHelper = featureHelper;
        }

        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// The lists and items the task names: an item alone (with its list), a list with all its
        /// items, or every list below a container (the lists root, the site's).
        /// </summary>
        public async Task RestoreListsAsync(ISharePointCloudTask task)
        {
            var token = task.CancellationSource.Token;
            var lists = new Dictionary<string, ProtectedObjectDetails>();
            var items = new Dictionary<string, ProtectedObjectDetails>();
            foreach (var guid in task.Options.IncludeInRestore.Distinct())
            {
                var included = await _cloudRestService.GetProtectedObjectAsync(guid, task.Options.PointInTime, token);
                if (included == null)
                {
                    _featureHelper.Logger.Error("Agent could not found item '{@Guid}' in database. Please contact your administrator", guid);
                    continue;
                }

                if (included.Type == ListItemType)
                {
                    items.TryAdd(included.Guid, included);
                    if (!lists.ContainsKey(included.ParentGuid) &&
                        await _cloudRestService.GetProtectedObjectAsync(included.ParentGuid, null, token) is { } list)
                    {
                        lists[included.ParentGuid] = list;
                    }

                    continue;
                }

                // The lists root container has no external id; the lists below it carry theirs.
                await foreach (var list in _featureHelper.GetSynchronizedContainersAsync(included, ListType, task.Options.Deleted, token: token)
                                   .Where(list => Guid.TryParse(list.ExternalSourceId, out _)))
                {
                    lists.TryAdd(list.Guid, list);
                }

                await foreach (var item in _featureHelper.GetSynchronizedContainersAsync(included, ListItemType, task.Options.Deleted, token: token))
                {
                    items.TryAdd(item.Guid, item);
                }
            }

            _featureHelper.SetProgress(task, totalObjects: items.Count, totalDirectories: lists.Count);

            var restoredLists = new Dictionary<string, (Guid Id, bool Created)>();
            foreach (var list in lists.Values)
            {
                try
                {
                    restoredLists[list.Guid] = await RestoreListAsync(task, list);
                }
                catch (Exception ex) when (!TaskStateHandler.ShouldInterruptTask(ex))
                {
                    _featureHelper.Logger.Error(ex, "{ListType} '{Name}', action 'Restore', status 'failed'", ListType, list.Name);
                    _featureHelper.ErrorHandler.SetError(list.Guid, ex);
                }
            }

            foreach (var item in items.Values.Where(item => restoredLists.ContainsKey(item.ParentGuid)))
            {
                try
                {
                    await RestoreListItemAsync(task, item, restoredLists[item.ParentGuid].Id, restoredLists[item.ParentGuid].Created);
                }
                catch (Exception ex) when (!TaskStateHandler.ShouldInterruptTask(ex))
                {
                    _featureHelper.Logger.Error(ex, "{ListType} '{ExternalSourceId}', action 'Restore', status 'failed'", ListItemType,
                        item.ExternalSourceId);
                    _featureHelper.ErrorHandler.SetError(item.Guid, ex);
                }
            }
        }

        /// <summary>
        /// The id of the list at the destination: the backed-up one (or the one it was restored as
        /// before) when the site has it, else the id of the list made again from its settings, which
        /// the server keeps as the container's new external id; and whether it was made.
        /// </summary>
        private async Task<(Guid Id, bool Created)> RestoreListAsync(ISharePointCloudTask task, ProtectedObjectDetails list)
        {
            var listId = Guid.Parse(list.NewExternalSourceId ?? list.ExternalSourceId);
            if (await _sharePointProvider.GetListIfExistAsync(listId) != null)
            {
                _featureHelper.SetProgress(task, diagnosticsCounter: new Counter(skippedDirectories: 1));
                return (listId, false);
            }

            var metadata = list.LastVersion?.Metadata?.Value is { } value
                ? JObject.Parse(value)["ListMetadata"]?.ToObject<ListMetadata>()
                : null;
            var created = await _sharePointProvider.CreateListAsync(new ListDefinition
            {
                Title = metadata?.Name ?? list.Name,
                Description = metadata?.Description,
                ContentTypesEnabled = metadata?.ContentTypesEnabled,
                Hidden = metadata?.Hidden,
                TemplateType = metadata?.ListTemplateType ?? GenericListTemplateType,
                TemplateFeatureId = metadata?.TemplateFeatureId,
                ShowInSiteNavigation = metadata?.ShowInSiteNavigation ?? true
            }, null);

            await _cloudRestService.UpdateProtectedObjectAsync(list.Guid,
                new ProtectedObjectsPatchRequest { NewExternalSourceId = created.Id.ToString() }, task.CancellationSource.Token);
            _featureHelper.Logger.Information("{ListType} '{Name}', action 'Add', status 'completed'", ListType, created.Title);
            _featureHelper.SetProgress(task, diagnosticsCounter: new Counter(successfulDirectories: 1));
            return (created.Id, true);
        }

        /// <summary>
        /// Writes the staged row (fields and attachments) into the list; a row whose id the list still
        /// has counts as skipped unless the task overwrites. A list does not give an id twice, so a row
        /// made again has another id, unless the list itself was made again.
        /// </summary>
        private async Task RestoreListItemAsync(ISharePointCloudTask task, ProtectedObjectDetails item, Guid listId, bool listCreated)
        {
            var record = new ProtectedObjectVersionListRecord(item);
            try
            {
                await using var stream = await _stageProvider.GetReadStreamAsync(new GuidStreamParameters(record.ParentGuid, record.Guid),
                    task.CancellationSource.Token);
                using var reader = new StreamReader(stream);
                var listItem = JsonConvert.DeserializeObject<SharePointListItem>(await reader.ReadToEndAsync())
                               ?? throw new InvalidOperationException($"The staged list item '{item.ExternalSourceId}' is empty");

                var id = await _sharePointProvider.CreateOrUpdateListItemAsync(listItem, task.Options.Overwrite, listId);
                var skipped = !task.Options.Overwrite && !listCreated && id == listItem.ListItem.Id.ToString();
                _featureHelper.Logger.Information("{ListType} '{ExternalSourceId}', action 'Restore', status '{Status}'", ListItemType,
                    item.ExternalSourceId, skipped ? "skipped" : "completed");
                _featureHelper.SetProgress(task, skipped ? null : stream.Length,
                    diagnosticsCounter: skipped ? new Counter(skippedObjects: 1) : new Counter(successfulObjects: 1));
            }
            finally
            {
                _stageProvider.FinishWithStream(record.Guid);
            }
        }
    }
}

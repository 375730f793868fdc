/*
 * Restores backed-up SharePoint site pages into the "Site Pages" list of a target site.
 * RestorePagesAsync resolves the site and turns the requested guids into page-file version records
 * through the REST service. RestoreSiteItemsAsync then processes each record: it skips pages
 * already on the site unless overwrite is set, reads the page's canvas content from the storage
 * provider named by the record, and writes the page through CreateOrUpdateSitePageAsync. Pages
 * that are written are afterwards confirmed back to the REST service. Failures for a single page
 * are logged and recorded in the error handler without stopping the others. TryUploadFileAsync
 * holds a separate chunked, retrying upload of a byte array into a library file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extensions;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StorageProviders;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Serilog;

namespace JalveBex.Core.Office365.Features.SharePoint
{
    public sealed class PageLibraryRestoreFeature : IAsyncDisposable
    {
        /// <summary>
        /// Keyed by the storage provider configuration guid carried on each version record;
        /// RestoreSiteItemsAsync looks the provider up here per page.
        /// </summary>
        private readonly Dictionary<string, IStorageProvider> _allStorageProviders;
        private readonly JalveBex.Core.DTO.Configuration _configuration;
        private readonly FeatureHelper _featureHelper;
        private readonly IPublicSelridorRestService _selridorRestService;
        private readonly ISharePointProvider _sharePointProvider;
        /// <summary>
        /// Upload chunk size of 327,680 bytes (10 × 32,768) used by TryUploadFileAsync for every
        /// Start/Continue buffer.
        /// </summary>
        private const int RequiredChunkSizeIncrement = 10 * 32768;

        public PageLibraryRestoreFeature(ISharePointProvider sharePointProvider,
            IPublicSelridorRestService selridorRestService, Dictionary<string, IStorageProvider> allStorageProviders,
            FeatureHelper featureHelper, JalveBex.Core.DTO.Configuration configuration)
        {
            _sharePointProvider = sharePointProvider;
            _selridorRestService = selridorRestService;
            _allStorageProviders = allStorageProviders;
            _featureHelper = featureHelper;
            _configuration = configuration;
        }

        /// <summary>
        /// Holds no disposable resources of its own, so it returns an already completed ValueTask.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return new ValueTask();
        }

        public async Task RestorePagesAsync(TaskDetailsForAgent task)
        {
            try
            {
                var taskDetails = new SharePointTaskDetails(task, _configuration);
                // A site id reported in the task's SiteStatus takes precedence over the id parsed
                // into the task details.
                var siteExternalSourceId = task.SiteStatus == null
                    ? taskDetails.SiteExternalSourceId
                    : task.SiteStatus.SiteId;
                var cloudSite = await _sharePointProvider.GetSiteByIdAsync(siteExternalSourceId,
                    taskDetails.CancellationSource.Token);
                if (cloudSite == null) throw new SiteNotFoundException(taskDetails.SiteExternalSourceId);
                var deleted = task.Options.Deleted;
                var includeInRestore = new ReadOnlyCollection<string>(task.Options.IncludeInRestore ?? new List<string>());
                var overwrite = task.Options.Overwrite;
                // With no point in time in the options, the restore uses the current moment as
                // Unix milliseconds, i.e. the latest backed-up versions.
                var pointInTime = task.Options.PointInTime ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var filesToRestore = await PartitionIncludeObjectsInRestoreByTypeAsync(includeInRestore, deleted,
                    pointInTime, FileType.SHAREPOINT_PAGE_FILE);
                await RestoreSiteItemsAsync(taskDetails, cloudSite, filesToRestore, overwrite);
            }
            catch (SelridorTaskCanceledException)
            {
                // Cancellation is rethrown so the caller sees it, instead of being turned into a
                // failed task state by the general catch below.
                throw;
            }
            catch (Exception fatalException)
            {
                // Any other exception ends the whole restore: the task is marked FAILED and the
                // error is logged, but it is not rethrown.
                task.State.StateType = TaskStateType.FAILED;
                task.State.Message = "";
                _featureHelper.Logger.FatalWithSource(fatalException, "has thrown an exception",
                    nameof(PageLibraryRestoreFeature), nameof(RestorePagesAsync));
            }
        }

        private async Task<List<string>> GetCloudPageIdsAsync(string webUrl)
        {
            // Returns the GUID field of the items in the site's "Site Pages" list, as loaded by a
            // single ExecuteQueryAsync call.
            var clientContext = await _sharePointProvider.CreateSharePointClientContextAsync(webUrl);
            var pages = clientContext.Web.Lists.GetByTitle("Site Pages");
            var camlQuery = pages.GetItems(new CamlQuery
            {
                ViewXml =
                    @"<View Scope='RecursiveAll'>
                        <ViewFields>
                            <FieldRef Name='GUID'/>
                        </ViewFields>
                        <Query>
                            <OrderBy><FieldRef Name='ID' /></OrderBy>
                        </Query>
                        <RowLimit Paged='TRUE'>10</RowLimit>
                    </View>"
            });
            clientContext.Load(camlQuery);
            await clientContext.ExecuteQueryAsync();
            // GUIDs are upper-cased because RestoreSiteItemsAsync checks membership with an
            // ordinal List.Contains against the record's id strings.
            return camlQuery.Select(item => item.FieldValues["GUID"].ToString().ToUpper()).ToList();
        }

        private async Task RestoreSiteItemsAsync(SharePointTaskDetails taskDetails, Microsoft.Graph.Site cloudSite,
            IEnumerable<ProtectedObjectVersionListRecord> protectedObjectsContainer, bool overwrite)
        {
            var cloudPagesIds = await GetCloudPageIdsAsync(cloudSite.WebUrl);
            // Reports the total number of pages to restore before any page is processed.
            _featureHelper.PushDiagnosticData(taskDetails, null, protectedObjectsContainer.Count());
            // The async sequence is lazy: no page is read or written until the await foreach below
            // pulls it, so pages are handled one at a time in order.
            var restoredItems = protectedObjectsContainer.ToAsyncEnumerable()
                .SelectAwait(async lastVersion =>
                {
                    var itemInfo = JsonConvert.DeserializeObject<PageMetadata>(lastVersion.Metadata.Value);
                    // Without overwrite, a page whose current id (the new id if one was recorded,
                    // else the original) already exists on the site is counted as skipped and
                    // returned as not restored.
                    if (!overwrite && cloudPagesIds.Contains(lastVersion.NewExternalSourceId ?? lastVersion.ExternalSourceId))
                    {
                        _featureHelper.PushDiagnosticData(taskDetails, null, null, null,
                            new Counter(null, null, null, 1, null, null));
                        return new ResultRestoreItem<SitePage>(lastVersion.ParentGuid, lastVersion, null, false);
                    }

                    // Metadata fills the page fields; CanvasContent1 from metadata is replaced
                    // below by the stored content stream.
                    var sitePage = new SitePage
                    {
                        ContentTypeId = itemInfo.ContentTypeId,
                        Title = itemInfo.Title,
                        PageLayoutType = itemInfo.PageLayoutType,
                        CanvasContent1 = itemInfo.CanvasContent1,
                        BannerImageUrl = itemInfo.BannerImageUrl,
                        ClientSideApplicationId = itemInfo.ClientSideApplicationId,
                        Url = itemInfo.Url
                    };

                    try
                    {
                        // A missing storage provider guid throws ArgumentNullException and an
                        // unknown guid throws InvalidOperationException; both land in the catch
                        // below and are recorded against this page only.
                        var storageProvider = lastVersion.StorageProviderConfig?.Guid is null ?
                            throw new ArgumentNullException(nameof(lastVersion.StorageProviderConfig)) :
                            _allStorageProviders.TryGetValue(lastVersion.StorageProviderConfig?.Guid, out var value) ?
                                value : throw new InvalidOperationException(
                                    $"Can't find storage provider with guid: '{lastVersion.StorageProviderConfig.Guid}'");

                        await using (var content = await storageProvider.GetReadStreamAsync(
                            new GuidStreamParameters(lastVersion.ParentGuid, lastVersion.Guid), taskDetails.CancellationSource.Token))
                        {
                            // The stream length is read before the content is consumed, so the
                            // byte delta reported on success reflects the stored size.
                            long contentLenth = content.Length;
                            sitePage.CanvasContent1 = await new StreamReader(content).ReadToEndAsync();

                            // The page keeps its original id unless a different new id was
                            // recorded; e.g. ExternalSourceId "A", NewExternalSourceId "B" gives
                            // UniqueId B. A value that is not a GUID makes the Guid constructor
                            // throw, which fails this page.
                            if (lastVersion.NewExternalSourceId == null)
                            {
                                sitePage.UniqueId = new Guid(lastVersion.ExternalSourceId);
                            }
                            else
                            {
                                sitePage.UniqueId = lastVersion.ExternalSourceId == lastVersion.NewExternalSourceId ?
                                    new Guid(lastVersion.ExternalSourceId) : new Guid(lastVersion.NewExternalSourceId);
                            }

                            var item =
                                await CreateOrUpdateSitePageAsync(cloudSite.WebUrl, sitePage, overwrite);
                            // When SharePoint returns the written item, the id SharePoint assigned
                            // to its file replaces the requested UniqueId.
                            if (item != null)
                                sitePage.UniqueId = item.File.UniqueId;

                            // If the page's ExternalSourceId no longer matches the record, the
                            // protected object is patched with the new id right away.
                            if (sitePage.ExternalSourceId != lastVersion.ExternalSourceId)
                            {
                                var request = new ProtectedObjectsPatchRequest
                                    {NewExternalSourceId = sitePage.ExternalSourceId};
                                await _selridorRestService.UpdateProtectedObjectAsync(lastVersion.ParentGuid, request,
                                    taskDetails.CancellationSource.Token);
                            }

                            // A null item means CreateOrUpdateSitePageAsync found an existing page
                            // and overwrite was off, so nothing was written.
                            var result = item == null
                                ? new ResultRestoreItem<SitePage>(lastVersion.ParentGuid, lastVersion, sitePage, false)
                                : new ResultRestoreItem<SitePage>(lastVersion.ParentGuid, lastVersion, sitePage, true);
                            // Only written pages increment the restored counter and add the
                            // content length to the delta counter.
                            if (result.Restored)
                                _featureHelper.PushDiagnosticData(taskDetails, null, null, null,
                                    new Counter(1, null, null, null, null, null), new DeltaCounter(1, contentLenth));
                            return result;
                        }
                    }
                    catch (Exception exception)
                    {
                        // The error is recorded under the page's UniqueId, which may still be the
                        // requested id if the failure happened before SharePoint returned one.
                        _featureHelper.Logger.Error(exception, "Could not restore the page '{Title}'", sitePage.Title);
                        _featureHelper.ErrorHandler.SetError(sitePage.UniqueId.ToString(), exception);
                        return new ResultRestoreItem<SitePage>(lastVersion.Guid, sitePage, false);
                    }
                });

            await foreach (var restoredItem in restoredItems)
            {
                // Only pages that were actually written are confirmed; skipped and failed ones
                // were already counted or recorded above.
                if (!restoredItem.Restored) continue;
                await ConfirmRestorePageItems(taskDetails, restoredItem);
            }
        }

        /// <summary>
        /// Patches the protected object identified by the result's VersionContainerGuid with the
        /// restored page's ExternalSourceId and reports whether the patch succeeded.
        /// </summary>
        private async Task<ResultRestoreItem<SitePage>> ConfirmRestorePageItems(SharePointTaskDetails taskDetails,
            ResultRestoreItem<SitePage> restoredItem)
        {
            bool restored;
            try
            {
                var request = new ProtectedObjectsPatchRequest
                    {NewExternalSourceId = restoredItem.RestoredContainer.ExternalSourceId};

                // A cancellation requested before the patch throws here; the general catch below
                // logs it and records it as an error for this page rather than propagating it.
                taskDetails.CancellationSource.Token.ThrowIfCancellationRequested();
                await _selridorRestService.UpdateProtectedObjectAsync(restoredItem.VersionContainerGuid,
                    request,
                    taskDetails.CancellationSource.Token);
                restored = true;
            }
            catch (Exception exception)
            {
                _featureHelper.Logger.Error(exception, "Could not restore the page '{@pageItemGuid}'",
                    restoredItem.VersionContainerGuid);
                restored = false;
                _featureHelper.ErrorHandler.SetError(restoredItem.RestoredContainer.UniqueId.ToString(), exception);
            }

            return new ResultRestoreItem<SitePage>(restoredItem.VersionContainerGuid, restoredItem.RestoredContainer,
                restored);
        }

        /// <summary>
        /// Expands each requested guid into page-file version records at the given point in time,
        /// accepting three kinds of input objects.
        /// </summary>
        private async Task<ICollection<ProtectedObjectVersionListRecord>>
            PartitionIncludeObjectsInRestoreByTypeAsync(IEnumerable<string> guidList,
                bool deleted,
                long? pointInTime, FileType fileType)
        {
            var protectedObjects = new List<ProtectedObjectVersionListRecord>();
            foreach (var guid in guidList)
            {
                // A guid unknown to the REST service is logged and skipped, so one bad guid does
                // not stop the rest of the list.
                var result = await _selridorRestService.GetProtectedObjectAsync(guid, pointInTime);
                if (result == null)
                {
                    _featureHelper.Logger.Error(
                        "Agent could not found item '{@guid}' in database. Please contact your administrator", guid);
                    continue;
                }

                // An object that is itself of the requested file type, and not named "sharepoint",
                // is taken as a single page.
                if (result.Name != "sharepoint" && result.Type == fileType)
                {
                    protectedObjects.Add(new ProtectedObjectVersionListRecord(result));
                    continue;
                }

                // An object named "pagelibrary" contributes its direct children of the requested
                // type.
                if (result.Name == "pagelibrary")
                {
                    protectedObjects.AddRange(
                        (await _selridorRestService.GetProtectedObjectChildrenAsync(result.Guid, pointInTime)
                            .ToListAsync()).Where(item => item.Type == fileType).Select(protectedObjectItem =>
                            new ProtectedObjectVersionListRecord(protectedObjectItem))
                    );
                    continue;
                }

                // Anything else is treated as a site: its single page-directory child is looked up
                // and that directory's pages are added. SingleOrDefaultAsync throws if there is
                // more than one such child, and a site without one adds nothing.
                var pagesFolder = await _selridorRestService.GetProtectedObjectChildrenAsync(guid, pointInTime)
                    .SingleOrDefaultAsync(c => c.Type == FileType.SHAREPOINT_PAGE_DIRECTORY);
                if (pagesFolder == null) continue;
                
                var pages = await _selridorRestService.GetProtectedObjectChildrenAsync(pagesFolder.Guid, pointInTime)
                    .ToListAsync();
                
                protectedObjects.AddRange(pages.Where(item => item.Type == fileType).Select(
                    protectedObjectItem =>
                        new ProtectedObjectVersionListRecord(protectedObjectItem))
                );
            }

            return protectedObjects;
        }

        private async Task<ListItem?> CreateOrUpdateSitePageAsync(string siteUrl, SitePage sitePage, bool overwrite)
        {
            // Looks up the page in "Site Pages" by its GUID field; an existing match is updated
            // only when overwrite is set, otherwise a new list item is created.
            var context = await _sharePointProvider.CreateSharePointClientContextAsync(siteUrl);
            var list = context.Web.Lists.GetByTitle("Site Pages");
            var camlQuery = new CamlQuery
            {
                ViewXml =
                    $@"<View>
                        <Query>
                            <Where>
                                <Eq>
                                    <FieldRef Name='GUID' />
                                    <Value Type='Text'>{sitePage.UniqueId}</Value>
                                </Eq>
                            </Where>
                        </Query>
                        <RowLimit Paged='TRUE'>1</RowLimit>
                    </View>"
            };
            ListItemCollection collListItem = list.GetItems(camlQuery);
            context.Load(collListItem);
            await context.ExecuteQueryAsync();
            ListItem itemCustom = null;

            if (collListItem.Count != 0)
            {
                try
                {
                    // An existing page with overwrite off returns null, which the caller treats as
                    // not restored.
                    if (overwrite == false) return null;
                    itemCustom = collListItem.First();
                }
                catch (Exception ex)
                {
                    _featureHelper.Logger.Error("{name} error:", nameof(CreateOrUpdateSitePageAsync));
                }
            }

            // Every restored page is written with the Article layout, whatever layout the metadata
            // carried.
            sitePage.PageLayoutType = PageLayoutType.Article;
            if (itemCustom == null)
            {
                itemCustom = sitePage.ToListItem(list);
            }

            // These fields are written on both new and existing items, so an overwrite replaces
            // the content, title and banner of the existing page.
            itemCustom["PageLayoutType"] = sitePage.PageLayoutType.ToString();
            itemCustom["CanvasContent1"] = sitePage.CanvasContent1;

            itemCustom["Title"] = sitePage.Title;
            itemCustom["BannerImageUrl"] = sitePage.BannerImageUrl;
            itemCustom.Update();
            // The file's UniqueId is loaded in the same round trip as the update so the caller can
            // record the id SharePoint actually assigned.
            context.Load(itemCustom.File, f => f.UniqueId);
            await context.ExecuteQueryAsync();

            return itemCustom;
        }

        /// <summary>
        /// Uploads content into a library file using an upload session, creating an empty file
        /// first if none exists at the server-relative URL. Returns the file, or null after an
        /// unexpected error or once the retries are used up.
        /// </summary>
        private async Task<Microsoft.SharePoint.Client.File> TryUploadFileAsync(ClientContext context, List library, string fileName,
            string relativeServerUrl, byte[] content, bool overwrite)
        {
            try
            {
                var uploadFile = context.Web.GetFileByServerRelativeUrl(relativeServerUrl);
                context.Load(uploadFile,
                    f => f.Exists,
                    f => f.UniqueId);
                await context.ExecuteQueryAsync();
                // The upload session methods need an existing file, so an empty file is added to
                // the library's root folder first.
                if (!uploadFile.Exists)
                {
                    // File doesn't exist so create it to retrieve API.
                    var fileCreationInformation = new FileCreationInformation
                    {
                        ContentStream = new MemoryStream(),
                        Url = fileName,
                        Overwrite = overwrite
                    };

                    library.RootFolder.Files.Add(fileCreationInformation);
                    context.Load(uploadFile);
                    await context.ExecuteQueryAsync();
                }

                // Retries count failed chunk attempts across the whole upload, not per chunk; when
                // they reach zero the upload gives up and returns null.
                var retries = _configuration.Retries;
                var buffer = new byte[RequiredChunkSizeIncrement];
                long offset = 0;
                var hasError = false;
                var isFirstChunk = true;
                // One session id ties the Start, Continue and Finish calls together and must stay
                // the same for every chunk.
                var uploadSessionId = Guid.NewGuid();
                var bytesRead = 0;

                await using var inputStream = new MemoryStream(content);
                while (inputStream.Position < inputStream.Length)
                    try
                    {
                        if (retries == 0)
                        {
                            _featureHelper.Logger.Error("The limit of data delivery attempts has been exceeded");
                            return null;
                        }

                        // After a failure the previous buffer and bytesRead are kept, so the retry
                        // resends the same chunk instead of reading the next one.
                        if (!hasError) bytesRead = inputStream.Read(buffer, 0, RequiredChunkSizeIncrement);

                        // Example for 800,000 bytes: the first 327,680 go to StartUpload, the next
                        // 327,680 to ContinueUpload, and the final 144,720 (trimmed into buf) to
                        // FinishUpload, each call advancing offset.
                        if (isFirstChunk)
                        {
                            await using (var stream = new MemoryStream(buffer))
                            {
                                var clientResult = uploadFile.StartUpload(uploadSessionId, stream);
                                await context.ExecuteQueryAsync();
                                offset = clientResult.Value;
                                isFirstChunk = false;
                            }
                        }
                        else if (inputStream.Position == inputStream.Length)
                        {
                            var buf = new byte[bytesRead];
                            Array.Copy(buffer, buf, bytesRead);
                            await using var stream = new MemoryStream(buf);
                            uploadFile = uploadFile.FinishUpload(uploadSessionId, offset, stream);
                            context.Load(uploadFile, v => v.UniqueId);
                            await context.ExecuteQueryAsync();
                        }
                        else
                        {
                            await using var stream = new MemoryStream(buffer);
                            var clientResult = uploadFile.ContinueUpload(uploadSessionId, offset, stream);
                            await context.ExecuteQueryAsync();
                            offset = clientResult.Value;
                        }

                        // Clearing the flag after a successful chunk lets the next pass read fresh
                        // data.
                        hasError = false;
                    }
                    catch (Exception exception)
                    {
                        _featureHelper.Logger.Error(exception, "{name} error:", nameof(TryUploadFileAsync));
                        retries--;
                        hasError = true;
                        // Waits the configured retry time before trying the same chunk again.
                        await Task.Delay(_configuration.RetryTime);
                    }

                return uploadFile;
            }
            catch (Exception exception)
            {
                _featureHelper.Logger.Error(exception, "{name} error:", nameof(TryUploadFileAsync));
                return null;
            }
        }
    }
}

/*
 * Restores backed-up SharePoint or Teams site pages from cloud protected-object records into the
 * current site. Both entry points first turn the requested GUIDs into page records as of a point
 * in time, then run those records through an Akka stream. The first stage pairs each record with
 * its staged content, or with an empty stream when the page already exists and overwrite is off.
 * The second stage writes the page or a page link and patches the record's new external id. The
 * teams flag, fixed at construction, switches the object types and root container name used
 * throughout, while progress and per-page errors go through the shared feature helper.
 */
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SharePoint.Client.Taxonomy;
using JalveBex.Core.Infrastructure.Diagnostics;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
    public sealed partial class PageLibraryRestoreFeature : IAsyncDisposable
    {
        private readonly Configuration _configuration;
        private readonly FeatureHelper _featureHelper;
        private readonly IPublicCloudRestService _cloudRestService;
        private readonly IStageProvider _stageProvider;
        private readonly RetryHelper _retryHelper;
        private readonly ISharePointProvider _sharePointProvider;
        /// <summary>
        /// Matched as the "SitePages/" URI segment by GetPageSubFolders.
        /// </summary>
        private const string PagesLibraryFolder = "SitePages";
        private readonly SharePointContext _sharePointContext;
        /// <summary>
        /// Fixed for the instance's lifetime; it selects the values of the three properties below.
        /// </summary>
        private readonly bool _teamsRestoreFeature;

        /// <summary>
        /// Child type searched for when a requested object has neither the page type nor the
        /// "pagelibrary" name.
        /// </summary>
        private ProtectedObjectType PageDirectoryType
        {
            get
            {
                return _teamsRestoreFeature ? ProtectedObjectType.sharepoint_drive : ProtectedObjectType.sharepoint_doc_library;
            }
        }

        /// <summary>
        /// The only object type kept as a restorable page, both for directly requested objects and
        /// when filtering children.
        /// </summary>
        private ProtectedObjectType PageProtectedObjectType
        {
            get
            {
                return _teamsRestoreFeature ? ProtectedObjectType.sharepoint_site_page : ProtectedObjectType.sharepoint_page;
            }
        }

        /// <summary>
        /// An object with this name is excluded from the direct-page case even when its type
        /// matches, so it falls through to the child lookups.
        /// </summary>
        private string RootContainer
        {
            get
            {
                return _teamsRestoreFeature ? "teams" : "sharepoint";
            }
        }

        public PageLibraryRestoreFeature(SharePointContext sharePointContext,
                                         ISharePointProvider sharePointProvider,
                                         IPublicCloudRestService cloudRestService,
                                         IStageProvider stageProvider,
                                         FeatureHelper featureHelper,
                                         Configuration configuration,
                                         bool teamsRestoreFeature = false)
        {
            _sharePointProvider = sharePointProvider;
            _cloudRestService = cloudRestService;
            _stageProvider = stageProvider;
            _featureHelper = featureHelper;
            _configuration = configuration;
            _teamsRestoreFeature = teamsRestoreFeature;
            _sharePointContext = sharePointContext;
            // The retry helper shares the feature's logger and configuration; here it wraps only
            // page-link creation.
            _retryHelper = new RetryHelper(featureHelper.Logger, configuration);
        }

        /// <summary>
        /// Nothing here holds resources across calls; each staged stream is disposed per record
        /// inside RestoreFlow.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Passes overwrite as true, so existing pages are rewritten whatever options.Overwrite
        /// says.
        /// </summary>
        public async Task ForceRestorePagesAsync(ISharePointCloudTask cloudTask)
        {
            var protectedObjectsItems = await ProtectedObjectVersionListsAsync(cloudTask.Options, cloudTask.CancellationSource.Token);
            await RestoreSiteItemsAsync(cloudTask, protectedObjectsItems, true);
        }

        public async Task RestorePagesAsync(ISharePointCloudTask cloudTask)
        {
            var protectedObjectsItems = await ProtectedObjectVersionListsAsync(cloudTask.Options, cloudTask.CancellationSource.Token);
            await RestoreSiteItemsAsync(cloudTask, protectedObjectsItems, cloudTask.Options.Overwrite);
        }

        private async Task<IEnumerable<ProtectedObjectVersionListRecord>> ProtectedObjectVersionListsAsync(TaskOptions options, CancellationToken cancellationToken)
        {
            // A null include list becomes empty, which yields no records, and the stream then
            // completes at once.
            ReadOnlyCollection<string> includeInRestore = new ReadOnlyCollection<string>(options.IncludeInRestore ?? new List<string>());
            // A missing point in time defaults to now in Unix milliseconds, so the latest versions
            // are read.
            var protectedObjectsItems = await PartitionIncludeObjectsInRestoreByTypeAsync(
                                    includeInRestore,
                                    options.Deleted,
                                    options.PointInTime ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                                    PageProtectedObjectType,
                                    cancellationToken);
            return protectedObjectsItems;
        }

        private async Task RestoreSiteItemsAsync(ISharePointCloudTask cloudTask,
                                                 IEnumerable<ProtectedObjectVersionListRecord> protectedObjectsItems,
                                                 bool overwrite)
        {
            // Lets StreamFlow decide per record whether the page already exists. It is compared
            // against NewExternalSourceId when that is set, otherwise against ExternalSourceId.
            var cloudPagesIds = await GetCloudPageIdsAsync();
            var items = protectedObjectsItems.ToList();

            // The total is set before the stream runs, so per-record progress counts up against
            // the number of resolved records.
            _featureHelper.SetProgress(cloudTask, totalObjects: items.Count());

            // Sink.Ignore discards the records, and awaiting the run waits until all have passed
            // both flows. An exception escaping a stage, such as missing metadata, fails the
            // stream under default supervision and rethrows here.
            await Source.From(items)
             .Via(StreamFlow(cloudTask, cloudPagesIds, overwrite))
             .Via(RestoreFlow(cloudTask, overwrite))
             .RunWith(Sink.Ignore<ProtectedObjectVersionListRecord>(), _featureHelper.ActorMaterializer);
        }

        private Flow<ProtectedObjectVersionListRecord, (ProtectedObjectVersionListRecord, Stream), Akka.NotUsed> StreamFlow(ISharePointCloudTask cloudTask, ICollection<string> cloudPagesIds, bool overwrite)
        {
            return Flow.FromGraph(GraphDsl.Create(builder =>
            {
                // Every record goes to both branches, but their filters are exact complements, so
                // each record comes out of just one. For example, an existing id with overwrite
                // false passes only overwriteFlow, while overwrite true sends every record through
                // bypassFlow.
                var broadcast = builder.Add(new Broadcast<ProtectedObjectVersionListRecord>(2));
                var merge = builder.Add(new Merge<(ProtectedObjectVersionListRecord, Stream)>(2));

                var bypassFlow =
                    Flow.Create<ProtectedObjectVersionListRecord>()
                        .Where(current => !cloudPagesIds.Contains(current.NewExternalSourceId ?? current.ExternalSourceId) || overwrite)
                        .SelectAsync(1,
                                     async current =>
                                     {
                                         // SelectAsync with parallelism 1 opens staged streams one
                                         // at a time and keeps this branch's order.
                                         var stream = await GetPageReadStreamAsync(current);
                                         return (current, stream);
                                     });

                var overwriteFlow =
                    Flow.Create<ProtectedObjectVersionListRecord>()
                        .Where(current => cloudPagesIds.Contains(current.NewExternalSourceId ?? current.ExternalSourceId) && !overwrite)
                        .Select(current =>
                        {
                            // An empty stream tells RestoreFlow's zero-length check to keep the
                            // existing page and only create a link.
                            Stream localStream = new MemoryStream();
                            return (current, localStream);
                        });

                // Merge emits from either branch as items arrive, so the output order can differ
                // from the input order.
                builder.From(broadcast).Via(bypassFlow).To(merge);
                builder.From(broadcast).Via(overwriteFlow).To(merge);

                return new FlowShape<ProtectedObjectVersionListRecord, (ProtectedObjectVersionListRecord, Stream)>(broadcast.In, merge.Out);
            }));

            async Task<Stream> GetPageReadStreamAsync(ProtectedObjectVersionListRecord lastVersion)
            {
                // The staged content is keyed by the parent and version GUIDs. RestoreFlow's
                // finally releases it by version GUID through FinishWithStream.
                return await _stageProvider.GetReadStreamAsync(new GuidStreamParameters(lastVersion.ParentGuid, lastVersion.Guid), cloudTask.CancellationSource.Token);
            }
        }

        private Flow<(ProtectedObjectVersionListRecord, Stream), ProtectedObjectVersionListRecord, Akka.NotUsed> RestoreFlow(ISharePointCloudTask cloudTask, bool overwrite)
        {
            return
                Flow.Create<(ProtectedObjectVersionListRecord, Stream)>()
                    .SelectAsync(1,
                                 async current =>
                                 {
                                     // Missing metadata throws instead of skipping, which fails
                                     // the whole stream rather than just this page.
                                     var metadata = current.Item1.Metadata?.Value;

                                     if (metadata == null)
                                     {
                                         throw new InvalidOperationException("Missing metadata");
                                     }

                                     var pageMetadata = JsonConvert.DeserializeObject<PageMetadata>(metadata);
                                     // A zero-length stream gets a link named after the last URL
                                     // segment; for a URL ending in "/SitePages/news/page.aspx"
                                     // that is "page.aspx". The record counts as successful even
                                     // when the URL is empty and no link is made.
                                     if (current.Item2.Length == 0)
                                     {
                                         if (!string.IsNullOrEmpty(pageMetadata?.Url))
                                         {
                                             var linkUrl = pageMetadata.Url.Split('/').LastOrDefault();
                                             // Link creation is retried through RetryHelper under
                                             // the task's token, and the overwrite flag is passed
                                             // through.
                                             await _retryHelper.RetryIfFailAsync($"Page link: {linkUrl}", async () =>
                                             {
                                                 await _sharePointProvider.CreateLinkAsync(linkUrl, overwrite);
                                             }, cloudTask.CancellationSource.Token);
                                         }
                                         _featureHelper.SetProgress(cloudTask, diagnosticsCounter: new Counter(successfulObjects: 1));
                                         return current.Item1;
                                     }

                                     // The UniqueId below resolves to NewExternalSourceId when
                                     // that is set and different, otherwise to ExternalSourceId.
                                     // For example, External "a" with New null gives "a", and New
                                     // "b" gives "b". Guid.Parse runs here, outside the try, so a
                                     // non-GUID id fails the stream.
                                     var sitePage = new SitePage()
                                     {
                                         ContentTypeId = pageMetadata?.ContentTypeId,
                                         Title = pageMetadata?.Title,
                                         PageLayoutType = pageMetadata?.PageLayoutType,
                                         CanvasContent1 = pageMetadata?.CanvasContent1,
                                         BannerImageUrl = pageMetadata?.BannerImageUrl,
                                         ClientSideApplicationId = pageMetadata?.ClientSideApplicationId,
                                         Url = pageMetadata?.Url,
                                         UniqueId = current.Item1.NewExternalSourceId == null ? Guid.Parse(current.Item1.ExternalSourceId) :
                                            (current.Item1.ExternalSourceId == current.Item1.NewExternalSourceId ? Guid.Parse(current.Item1.ExternalSourceId) :
                                                Guid.Parse(current.Item1.NewExternalSourceId))
                                     };

                                     try
                                     {
                                         try
                                         {
                                             // Taken before the reader consumes the stream, and
                                             // reported as the restored byte count.
                                             var streamLength = current.Item2.Length;

                                             // Only the exact layout "Wiki Page" routes content to
                                             // WikiField. For every other layout, the staged
                                             // content replaces the CanvasContent1 taken from
                                             // metadata.
                                             if (sitePage.PageLayoutType == "Wiki Page")
                                             {
                                                 sitePage.WikiField = await new StreamReader(current.Item2).ReadToEndAsync();
                                             }
                                             else
                                             {
                                                 sitePage.CanvasContent1 = await new StreamReader(current.Item2).ReadToEndAsync();
                                             }

                                             // A null result means the page was not restored: no
                                             // progress is added, nothing is confirmed and no
                                             // error is recorded.
                                             var pageItem = await CreateOrUpdateSitePageAsync(sitePage, overwrite);

                                             if (pageItem != null)
                                             {
                                                 // The id of the file actually written replaces the
                                                 // requested id, so the patches below carry it.
                                                 sitePage.UniqueId = pageItem.File.UniqueId;
                                             }

                                             // The parent protected object is patched only when
                                             // the page's ExternalSourceId differs from the
                                             // record's current one.
                                             if (sitePage.ExternalSourceId != current.Item1.ExternalSourceId)
                                             {
                                                 var patchRequest = new ProtectedObjectsPatchRequest()
                                                 {
                                                     NewExternalSourceId = sitePage.ExternalSourceId,
                                                 };

                                                 await _cloudRestService.UpdateProtectedObjectAsync(current.Item1.ParentGuid, patchRequest, cloudTask.CancellationSource.Token);
                                             }

                                             // Restored mirrors whether a page item came back, and
                                             // only restored pages add bytes and a success to
                                             // progress and get confirmed.
                                             var resultRestoreItem = pageItem == null ? new ResultRestoreItem<SitePage>(current.Item1.ParentGuid, current.Item1, sitePage, restored: false) :
                                                                                        new ResultRestoreItem<SitePage>(current.Item1.ParentGuid, current.Item1, sitePage, restored: true);
                                             if (resultRestoreItem.Restored)
                                             {
                                                 _featureHelper.SetProgress(cloudTask, streamLength, diagnosticsCounter: new Counter(successfulObjects: 1));
                                                 await ConfirmRestorePageItems(cloudTask, resultRestoreItem);
                                             }
                                         }
                                         catch (Exception ex) when (!TaskStateHandler.ShouldInterruptTask(ex))
                                         {
                                             // Exceptions that
                                             // TaskStateHandler.ShouldInterruptTask flags skip
                                             // this catch and fail the stream. All others are
                                             // logged and recorded under the page's UniqueId, or
                                             // an empty key when it has none, and the stream moves
                                             // on.
                                             _featureHelper.Logger.Error(ex, "Could not restore the page '{Title}'", sitePage.Title);
                                             _featureHelper.ErrorHandler.SetError(sitePage.UniqueId?.ToString() ?? string.Empty, ex);
                                             var resultRestoreItem = new ResultRestoreItem<SitePage>(current.Item1.Guid, sitePage, restored: false);
                                             await ConfirmRestoredItemAsync(resultRestoreItem);
                                         }
                                     }
                                     finally
                                     {
                                         // Runs after success and after a caught failure alike: it
                                         // disposes the staged stream, then tells the stage
                                         // provider this version's stream is done.
                                         await current.Item2.DisposeAsync();
                                         _stageProvider.FinishWithStream(current.Item1.Guid);
                                     }
                                     return current.Item1;
                                 });

            // Confirms an item only when it is marked restored.
            async Task ConfirmRestoredItemAsync(ResultRestoreItem<SitePage> resultRestoreItem)
            {
                if (resultRestoreItem.Restored)
                {
                    await ConfirmRestorePageItems(cloudTask, resultRestoreItem);
                }
            }
        }

        /// <summary>
        /// Patches the protected object at VersionContainerGuid with the restored page's
        /// ExternalSourceId. Every exception, including the cancellation check, is logged and
        /// recorded rather than rethrown, so a failed confirmation never stops the stream.
        /// </summary>
        private async Task ConfirmRestorePageItems(ISharePointCloudTask cloudTask,
                                                   ResultRestoreItem<SitePage> restoredItem)
        {
            try
            {
                var request = new ProtectedObjectsPatchRequest()
                {
                    NewExternalSourceId = restoredItem.RestoredContainer.ExternalSourceId
                };
                cloudTask.CancellationSource.Token.ThrowIfCancellationRequested();

                await _cloudRestService.UpdateProtectedObjectAsync(restoredItem.VersionContainerGuid, request, cloudTask.CancellationSource.Token);
            }
            catch (Exception ex)
            {
                _featureHelper.Logger.Error(ex, "Could not restore the page '{@PageItemGuid}'", restoredItem.VersionContainerGuid);
                _featureHelper.ErrorHandler.SetError(restoredItem.RestoredContainer.UniqueId?.ToString() ?? string.Empty, ex);
            }
        }

        /// <summary>
        /// Resolves each GUID at the given point in time and collects page records, with no
        /// de-duplication. A GUID listed twice, or a page reachable through two requested
        /// containers, yields duplicate records.
        /// </summary>
        private async Task<ICollection<ProtectedObjectVersionListRecord>> PartitionIncludeObjectsInRestoreByTypeAsync(IEnumerable<string> guidList, bool deleted, long? pointInTime, ProtectedObjectType protectedObjectType, CancellationToken cancellationToken)
        {
            var protectedObjects = new List<ProtectedObjectVersionListRecord>();
            foreach (string guid in guidList)
            {
                var protectedObject = await _cloudRestService.GetProtectedObjectAsync(guid, pointInTime, cancellationToken);
                if (protectedObject == null)
                {
                    // An object that cannot be found is logged and skipped, and no error is
                    // recorded for it.
                    _featureHelper.Logger.Error("Agent could not found item '{@Guid}' in database. Please contact your administrator", guid);
                    continue;
                }

                //Teams/SharePoint root container not restored
                if (protectedObject.Name != RootContainer && protectedObject.Type == protectedObjectType)
                {
                    protectedObjects.Add(new ProtectedObjectVersionListRecord(protectedObject, null));
                    continue;
                }
                //Sharepoint flat structure
                if (protectedObject.Name == "pagelibrary")
                {
                    // Children are read with the View filter and the deleted flag, and only the
                    // page type is kept.
                    var protectedObjectResult = await _cloudRestService.GetProtectedObjectsChildrenAsync(protectedObject.Guid, deleted, FilterObjects.View, token: cancellationToken).ToListAsync();
                    protectedObjects.AddRange(protectedObjectResult.Where(item => item.Type == protectedObjectType)
                                                                   .Select(protectedObjectItem => new ProtectedObjectVersionListRecord(protectedObjectItem, null)));
                    continue;
                }
                //Teams nested structure
                var directory = await _cloudRestService.GetProtectedObjectsChildrenAsync(guid, deleted, FilterObjects.Directory, token: cancellationToken)
                                      .SingleOrDefaultAsync(c => c.Type == PageDirectoryType);
                // The SingleOrDefaultAsync above throws if more than one child has the directory
                // type. When there is none, this GUID contributes no records.
                if (directory != null)
                {
                    var protectedObjectResult = await _cloudRestService.GetProtectedObjectsChildrenAsync(directory.Guid, deleted, FilterObjects.View, token: cancellationToken).ToListAsync();
                    protectedObjects.AddRange(protectedObjectResult.Where(item => item.Type == protectedObjectType)
                                                                   .Select(protectedObjectItem => new ProtectedObjectVersionListRecord(protectedObjectItem, null)));
                }
            }
            return protectedObjects;
        }

        /// <summary>
        /// Returns the folder names between "SitePages" and the page file. For example, the
        /// segments "/", "sites/", "a/", "SitePages/", "news/", "2020/", "page.aspx" give ["news",
        /// "2020"]. A URL without a "SitePages/" segment throws ArgumentOutOfRangeException.
        /// </summary>
        internal static List<string> GetPageSubFolders(string url)
        {
            var segments = new List<string>(new Uri(url).Segments);

            // The match is exact and case-sensitive, including the trailing slash that
            // Uri.Segments keeps.
            var pagesIndex = segments.IndexOf($"{PagesLibraryFolder}/");
            if (pagesIndex == -1)
            {
                throw new ArgumentOutOfRangeException(nameof(segments));
            }

            // Drops the file-name segment. List.Remove removes the first element equal to the last
            // one.
            segments.Remove(segments.Last());
            // Takes the segments after "SitePages/" and strips their trailing slashes.
            return segments.ToArray()[(pagesIndex + 1)..]
                           .Select(x => x.Replace("/", ""))
                           .ToList();
        }
    }
}

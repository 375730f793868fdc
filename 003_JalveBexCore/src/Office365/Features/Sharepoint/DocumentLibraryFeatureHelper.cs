/*
 * Streams SharePoint site drives and folder contents from Microsoft Graph, fetching each next page
 * only once the consumer has read every item of the previous page, so callers see one flat async
 * sequence. Root drive listing keeps drives whose type is "documentLibrary". System drive listing
 * asks with expand=system and keeps only libraries that pass DocumentLibraryFilter. Folder listing
 * reads either the drive root or a given item, skips root-like entries and drops repeated ids with
 * a warning. Logging goes through the logger of the shared FeatureHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Akka.Actor;
using Akka.Streams;
using Autofac;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
    public class DocumentLibraryFeatureHelper
    {
        /// <summary>
        /// Supplies the logger used by every listing method here.
        /// </summary>
        private readonly FeatureHelper _featureHelper;

        public DocumentLibraryFeatureHelper(FeatureHelper featureHelper)
        {
            _featureHelper = featureHelper;
        }
        
        /// <summary>
        /// Lazy: nothing is requested until enumeration starts, so the not-found exception surfaces
        /// on the first MoveNextAsync, not at the call. The DriveType comparison is exact and
        /// case-sensitive.
        /// </summary>
        public async IAsyncEnumerable<Drive> GetAllRootDrivesAsync(ISharePointProvider sharePointProvider, string siteId,
            [EnumeratorCancellation] CancellationToken token)
        {
            _featureHelper.Logger.Debug("Method: {@MethodName}", nameof(GetAllRootDrivesAsync));

            var drives = await sharePointProvider.GetSiteDrivesCollectionPage(siteId, token);

            // A null first page is treated as the drive list not being available and stops
            // enumeration with an exception.
            if (drives == null)
            {
                throw new DocumentLibraryDiskListNotFoundException(
                    "Answer from the graph api for  'Get All Root Drives' is not found. Possible cause: Site restore not finished yet. Please try again.");
            }

            do
            {
                foreach (var drive in drives.CurrentPage.Where(d => d.DriveType == "documentLibrary")) yield return drive;

                // The loop ends once a page has no follow-up request, so a single-page result
                // costs exactly one Graph call.
                if (drives.NextPageRequest == null) break;

                drives = await drives.NextPageRequest.GetAsync(token);
            } while (true);
        }
        
        /// <summary>
        /// The token defaults to CancellationToken.None, and the work is handed to
        /// GetSystemDrivesPage with the expand option built here.
        /// </summary>
        public async IAsyncEnumerable<Drive> GetSystemDrivesAsync(ISharePointProvider sharePointProvider, string siteId,
            [EnumeratorCancellation] CancellationToken token = default)
        {
            _featureHelper.Logger.Debug("Method: {@MethodName}", nameof(GetSystemDrivesAsync));

            var queryOptions = new List<QueryOption>
            {
                new("expand", "system")
            };

            await foreach (var drive in GetSystemDrivesPage(sharePointProvider, siteId, queryOptions, token))
            {
                yield return drive;
            }
        }

        /// <summary>
        /// Same paging loop as GetAllRootDrivesAsync, but the query options reach the provider and
        /// each drive goes through DocumentLibraryFilter instead of a plain type check.
        /// </summary>
        private async IAsyncEnumerable<Drive> GetSystemDrivesPage(ISharePointProvider sharePointProvider, string siteId,
            List<QueryOption> queryOptions, [EnumeratorCancellation] CancellationToken token)
        {
            var drives = await sharePointProvider.GetSiteDrivesCollectionPage(siteId, token, queryOptions);

            if (drives == null)
            {
                throw new DocumentLibraryDiskListNotFoundException(
                    "Answer from the graph api for  'Get System Drives' is not found");
            }

            do
            {
                await foreach (var drive in drives.CurrentPage.ToAsyncEnumerable())
                {
                    // For example, a documentLibrary whose WebUrl ends in "/SiteAssets" is
                    // yielded, while one ending in "/Documents" is skipped.
                    if (!DocumentLibraryFilter(drive)) continue;

                    yield return drive;
                }

                if (drives.NextPageRequest == null)
                {
                    break;
                }

                drives = await drives.NextPageRequest.GetAsync(token);
            } while (true);
        }

        /// <summary>
        /// A null token is replaced by CancellationToken.None on every Graph call.
        /// </summary>
        public async IAsyncEnumerable<DriveItem> GetDriveChildrenAsync(GraphServiceClient graphServiceClient, string siteId, string rootDriveId, string parentFolderId, CancellationToken? token = default)
        {
            // One set spans all pages, so an id repeated on a later page is still caught.
            var knownIdList = new HashSet<string>();
            
            IDriveItemChildrenCollectionPage driveItemChildren;
            // When the parent id equals the drive id, the drive root's children are read, because
            // the root is addressed through Root and not through Items.
            if (rootDriveId == parentFolderId)
            {
                driveItemChildren = await graphServiceClient.Sites[siteId].Drives[rootDriveId].Root.Children
                    .Request().GetAsync(token ?? CancellationToken.None);
            }
            else
            {
                driveItemChildren = await graphServiceClient.Sites[siteId].Drives[rootDriveId].Items[parentFolderId]
                    .Children
                    .Request()
                    .GetAsync(token ?? CancellationToken.None);
            }
            
            foreach (var entry in driveItemChildren)
            {
                // ParentReference must be non-null here. An entry that has a Deleted facet is kept
                // even when its path is null.
                if (entry.ParentReference.Path == null && entry.Deleted == null) continue; // Remove Root Item
                
                // HashSet.Add returns false on a repeat, so the first occurrence is yielded and
                // later ones are only logged.
                if (!knownIdList.Add(entry.Id))
                {
                    _featureHelper.Logger.WarningWithSource("GraphApi returned object more than once: {id}",
                        nameof(DocumentLibraryFeatureHelper), nameof(GetDriveChildrenAsync), entry.Id);
                    continue;
                }

                yield return entry;
            }

            // Later pages go through the same root-skip and duplicate checks as the first page.
            while (driveItemChildren.NextPageRequest != null)
            {
                driveItemChildren = await driveItemChildren.NextPageRequest.GetAsync(token ?? CancellationToken.None);
                foreach (var entry in driveItemChildren)
                {
                    if (entry.ParentReference.Path == null && entry.Deleted == null) continue; // Remove Root Item

                    if (!knownIdList.Add(entry.Id))
                    {
                        _featureHelper.Logger.WarningWithSource("GraphApi returned object more than once: {id}",
                            nameof(DocumentLibraryFeatureHelper), nameof(GetDriveChildrenAsync), entry.Id);
                        continue;
                    }

                    yield return entry;
                }
            }
        }

        /// <summary>
        /// Contains is ordinal and case-sensitive, so "Style%20Library" matches only the
        /// percent-encoded form of the URL.
        /// </summary>
        internal static bool DocumentLibraryFilter(Drive drive) =>
            drive.DriveType == "documentLibrary" && (drive.WebUrl.Contains("FormServerTemplates")
                                                     || drive.WebUrl.Contains("Style%20Library")
                                                     || drive.WebUrl.Contains("SiteAssets"));

        /// <summary>
        /// Delegate signature for creating a helper from task and feature ids, an error handler, a
        /// progress sender and a materializer.
        /// </summary>
        public delegate DocumentLibraryFeatureHelper Factory(string taskId, string featureId, ErrorHandler errorHandler,
            ITaskProgressSender taskProgressSender, ActorMaterializer actorMaterializer);
    }
}

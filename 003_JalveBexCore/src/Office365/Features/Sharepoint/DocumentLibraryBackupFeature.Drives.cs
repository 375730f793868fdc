/*
 * Backs up a SharePoint site's document-library drives and keeps their protected-container records
 * in line with the drives that still exist. PrepareProtectedContainersList restores or undeletes
 * the parent container and loads its synchronized children. GetRootDrivesAsync uses that list to
 * fetch the current drives and remove records for drives that are gone. BackupDriveItemsList
 * streams each drive's items through an Akka stream into BackupFlow. For Teams sites, channel
 * filters run before BackupFlow, and the method returns the collected results.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Site = Microsoft.Graph.Site;
using Serilog;
using Drive = Microsoft.Graph.Drive;

namespace JalveBex.Core.Office365.Features.Sharepoint;

public partial class DocumentLibraryBackupFeature : IAsyncDisposable, IBackupTask
{
    /// <summary>
    /// Returns every result emitted by BackupFlow. Each result is queued as it passes, so the
    /// returned list is read from the queue once the stream has finished, not from the sink.
    /// </summary>
    private async Task<IImmutableList<ResultBackupDriveItem>> BackupDriveItemsList(HttpMessageHandler httpMessageHandler,
        ISharePointCloudTask cloudTask,
        ProtectedObjectDetails restoredSharePointContainer,
        bool isTeams,
        IEnumerable<Drive> rootDrives,
        IReadOnlyDictionary<string, SynchronizationToken> sourceSynchronizationTokens,
        (Dictionary<string, DriveItem> driveItems, Dictionary<string, DriveItem> deltaChanges) partitionDriveItemsDict,
        List<ProtectedObjectDetails> protectedContainers,
        IEnumerable<string>? cloudChannelsNames = default,
        string? privateChannelName = default)
    {
        // The async enumerable of (drive, sync token, item) tuples is bridged to a blocking
        // enumerable so Source.From can pull from it.
        var source = Source.From(GetSourceWithDriveAsync(cloudTask, rootDrives, sourceSynchronizationTokens, partitionDriveItemsDict.driveItems).ToEnumerable());
        var sink = Sink.Seq<ResultBackupDriveItem>();
        var concurrentBackupResult = new ConcurrentQueue<ResultBackupDriveItem>();

        if (isTeams)
        {
            // Finds the single child named "teamsChannel" under the restored container. If there
            // is more than one, SingleOrDefaultAsync throws.
            var teamsChannelsRoot = await _cloudRestService.GetProtectedObjectsChildrenAsync(restoredSharePointContainer.Guid, null, null, cloudTask.CancellationSource.Token).Where(x => x.Name == "teamsChannel").SingleOrDefaultAsync();
            // Channels are grouped by name and only the record with the newest
            // LastVersion.CreationDate is kept. A channel that was deleted and then recreated
            // therefore counts by its latest state.
            var protectedChannels = teamsChannelsRoot == null
                ? null
                : (await _cloudRestService.GetProtectedObjectsChildrenAsync(teamsChannelsRoot.Guid, null, null, cloudTask.CancellationSource.Token).ToListAsync())
                .GroupBy(x => x.Name)
                .Select(x => x.OrderByDescending(y => y.LastVersion.CreationDate).First())
                .ToList();

            var deletedChannels = protectedChannels?.Where(x => x.Deleted).ToList();

            // Where keeps an item when the lambda returns true, despite the variable's name. Items
            // with fewer than five path segments are always kept.
            var excludeDeleted = Flow.Create<(Drive drive, SynchronizationToken syncToken, DriveItem driveItem)>().Where(item =>
            {
                var isSkipDriveItem = true;

                // Index 4 is read as the channel folder. For example, "/drives/x/root:/General"
                // joined with "a.docx" by "/" splits into "", "drives", "x", "root:", "General",
                // "a.docx", so index 4 is "General" and Length - 1 = 5 passes the check.
                var choppedItemPath = Path.Combine(item.driveItem.ParentReference.Path ?? string.Empty, item.driveItem.Name ?? string.Empty).Split("/");
                if (choppedItemPath.Length - 1 >= 4)
                {
                    // Keeps the item if its channel folder matches a protected channel or a name
                    // in cloudChannelsNames. A null list counts as no match.
                    isSkipDriveItem = protectedChannels?.Any(x => x.Name == choppedItemPath[4]) == true
                                      || cloudChannelsNames?.Any(x => x == choppedItemPath[4]) == true;
                }

                // Each dropped item is reported as a skipped file or a skipped directory, so
                // progress totals still add up.
                if (!isSkipDriveItem)
                {
                    if (item.driveItem.IsDriveFile())
                        _featureHelper.SetProgress(cloudTask, null, null, null, new Counter(skippedObjects: 1));
                    else
                        _featureHelper.SetProgress(cloudTask, null, null, null, new Counter(skippedDirectories: 1));
                }

                return isSkipDriveItem;
            });

            var excludeBackupDeleted = Flow.Create<(Drive drive, SynchronizationToken syncToken, DriveItem driveItem)>().Where(item =>
            {
                var isSkipDriveItem = true;

                var choppedItemPath = Path.Combine(item.driveItem.ParentReference.Path ?? string.Empty, item.driveItem.Name ?? string.Empty).Split("/");
                if (choppedItemPath.Length - 1 >= 4)
                {
                    // This second filter is stricter: the channel must not be a deleted protected
                    // channel and must appear in cloudChannelsNames. When cloudChannelsNames is
                    // null, every item that is deep enough is dropped here.
                    isSkipDriveItem = deletedChannels?.Any(x => x.Name == choppedItemPath[4]) != true
                                      && cloudChannelsNames?.Any(name => choppedItemPath[4] == name) == true;
                }

                if (!isSkipDriveItem)
                {
                    if (item.driveItem.IsDriveFile())
                        _featureHelper.SetProgress(cloudTask, null, null, null, new Counter(skippedObjects: 1));
                    else
                        _featureHelper.SetProgress(cloudTask, null, null, null, new Counter(skippedDirectories: 1));
                }

                return isSkipDriveItem;
            });

            await source
                .Via(excludeDeleted)
                .Via(excludeBackupDeleted)
                .Via(BackupFlow(concurrentBackupResult, protectedContainers, cloudTask, httpMessageHandler, privateChannelName))
                .Via(Flow.Create<ResultBackupDriveItem>().Select(result =>
                {
                    concurrentBackupResult.Enqueue(result);
                    return result;
                })).RunWith(sink, _featureHelper.ActorMaterializer);
        }
        else
        {
            await source
                .Via(BackupFlow(concurrentBackupResult, protectedContainers, cloudTask, httpMessageHandler, privateChannelName))
                .Via(Flow.Create<ResultBackupDriveItem>().Select(result =>
                {
                    concurrentBackupResult.Enqueue(result);
                    return result;
                })).RunWith(sink, _featureHelper.ActorMaterializer);
        }
       
        return concurrentBackupResult.ToImmutableList();
    }

    /// <summary>
    /// Returns the synchronized containers under the document-library parent, which
    /// GetRootDrivesAsync later searches for its root entry.
    /// </summary>
    private async Task<List<ProtectedObjectDetails>> PrepareProtectedContainersList(
        ISharePointCloudTask cloudTask,
        ProtectedObjectDetails restoredSharePointContainer,
        ProtectedObjectDetails? teamsFileContainer = default)
    {
        var rootPath = teamsFileContainer?.Path ?? RootPath;
        // When there is no Teams container, the fixed literal is passed as the external id for the
        // restored parent.
        var externalId = teamsFileContainer?.ExternalSourceId ?? "0FEztNBde0Wcmix4iPTUvQ";
        // The Teams container is used directly only when one is given and the directory type is
        // not DocumentCollection. Otherwise the parent is restored through the helper.
        var parent =
            await (teamsFileContainer == null || DocumentLibraryDirectory == ProtectedObjectType.DocumentCollection
                ? _featureHelper.RestoreContainerAsync(cloudTask, restoredSharePointContainer, FeatureName, DocumentLibraryDirectory, externalId)
                : Task.FromResult(teamsFileContainer));

        // A parent marked deleted is patched back to not deleted before its children are read,
        // keeping its external id.
        if (parent.Deleted)
        {
            var patchRequest = new ProtectedObjectsPatchRequest { Deleted = false, ExternalSourceId = parent.ExternalSourceId };
            parent = await _featureHelper.UpdateContainerAsync(cloudTask, parent.Guid, patchRequest, parent.Path);
        }

        var protectedContainers = await _featureHelper
            .GetSynchronizedContainersAsync(parent, DocumentLibraryDirectory, null, FilterObjects.None, cloudTask.CancellationSource.Token).ToListAsync();

        // For a forced full backup, only the root container matching FeatureName and rootPath is
        // kept. This drops the stored sync state of the other containers.
        if (cloudTask.Options.ForceFullBackup)
        {
            protectedContainers = new(protectedContainers.Where(c => c.Name == FeatureName && c.Path == rootPath));
        }

        return protectedContainers;
    }

    /// <summary>
    /// First throws if no container matches FeatureName and the resolved path, so the list must
    /// include the root entry.
    /// </summary>
    private async Task<IEnumerable<Drive>> GetRootDrivesAsync(IReadOnlyCollection<ProtectedObjectDetails> protectedContainers, ISharePointCloudTask cloudTask, Site site, string? rootPath)
    {
        var path = string.IsNullOrEmpty(rootPath) ? RootPath : rootPath;
        var parent = protectedContainers.First(v => v.Name == FeatureName && v.Path == path);
        var rootDrives = await _documentLibraryFeatureHelper.GetAllRootDrivesAsync(_sharePointProvider, site.Id, cloudTask.CancellationSource.Token).ToListAsync(cloudTask.CancellationSource.Token);
        var systemDrives = await _documentLibraryFeatureHelper.GetSystemDrivesAsync(_sharePointProvider, site.Id, cloudTask.CancellationSource.Token).ToListAsync(cloudTask.CancellationSource.Token);
        var drives = rootDrives.Concat(systemDrives);
        // A container is removed only when all of these hold: its metadata holds the site URL
        // followed by "/", it is not already deleted, it is a direct child of the root, and its
        // external id matches no current root or system drive.
        var forDeleteDocumentLibraries = protectedContainers.Where(m => m.LastVersion?.Metadata?.Value?.Contains(site.WebUrl + "/") == true && !m.Deleted && m.Name != parent.Name && m.ParentGuid == parent.Guid && drives.All(i => i.Id != m.ExternalSourceId));
        foreach (var item in forDeleteDocumentLibraries)
            if (await _featureHelper.RemoveContainerAsync(cloudTask, item))
                _featureHelper.Logger.Debug("{DriveItemType} '{ExternalSourceId}', action '{Action}', status completed", DriveItemType.Folder, item.ExternalSourceId, Office365ChangeType.Delete);

        return drives;
    }
}

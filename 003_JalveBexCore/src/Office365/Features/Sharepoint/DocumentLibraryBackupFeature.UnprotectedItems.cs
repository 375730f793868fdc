using System.Collections.Concurrent;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Features.Sharepoint;

public partial class DocumentLibraryBackupFeature : IAsyncDisposable, IBackupTask
{
    private const string UnprotectedAtKey = "UnprotectedAtKey";

    private readonly GraphServiceClient _graphClient;
    private readonly IPublicCloudRestService _cloudRestService;
    private readonly FeatureHelper _featureHelper;
    private readonly DocumentLibraryFeatureHelper _documentLibraryFeatureHelper;

    /// <summary>
    /// Read ahead
    /// </summary>
    private async Task<Dictionary<string, DriveItem>> LoadUnprotectedObjectsAsync()
    {
        var query = await _cloudRestService.GetAllUnprotectedObjectsAsync(new[] { nameof(DriveItem) })
            .Select(uo =>
            {
                ArgumentNullException.ThrowIfNull(uo.Metadata);
                var deserializeObject =
                    JsonConvert
                        .DeserializeObject<Office365.DTO.UnprotectedObject<DriveItem, DriveItem>>(uo
                            .Metadata);
                // A null result or a null Item yields the default tuple, which the Where below
                // drops; a null Metadata throws instead of being skipped.
                if (deserializeObject?.Item == null)
                {
                    return default((long unprotectedAt, DriveItem unprotectedDriveItem));
                }

                return (unprotectedAt: deserializeObject.UnprotectedAt,
                    unprotectedDriveItem: deserializeObject.Item);
            })
            .Where(i => i.unprotectedAt != default || i.unprotectedDriveItem != null)
            .ToListAsync();

        // When the same item Id appears more than once, only the entry with the largest
        // UnprotectedAt is kept, so ToDictionary cannot hit a duplicate key.
        return query
            .RemoveDuplicatesGetMax(i => i.unprotectedDriveItem.Id!, i => i.unprotectedAt)
            .OrderBy(tuple => tuple.unprotectedAt)
            .ToDictionary(kvp => kvp.unprotectedDriveItem.Id!, kvp => kvp.unprotectedDriveItem);
    }

    private async Task SendUnprotectedDriveItemAsync(ISharePointCloudTask cloudTask,
        IReadOnlyDictionary<string, DriveItem> unprotectedItems,
        IReadOnlyDictionary<string, DriveItem> protectedItems)
    {
        // Empty sets are skipped so no backend call is made with an empty list.
        if (unprotectedItems.Any())
        {
            await SendUnprotectedObjects(cloudTask, unprotectedItems);
        }

        if (protectedItems.Any())
        {
            await DeleteUnprotectedObjectsAsync(cloudTask, protectedItems);
        }
    }
    
    private Task<bool> SendUnprotectedObjects(ISharePointCloudTask task, IReadOnlyDictionary<string, DriveItem>
        unprotectedItems)
    {
        // The dictionary key becomes ExternalSourceId, so each item is sent at most once per call.
        var unprotectedObjects = unprotectedItems.Select(ui => new UnprotectedObjectRequest
        {
            ExternalSourceId = ui.Key,
            Metadata = JsonConvert.SerializeObject(new Office365.DTO.UnprotectedObject<DriveItem, DriveItem>
            {
                Container = null,
                Item = ui.Value,
                UnprotectedAt = (long)ui.Value.AdditionalData[UnprotectedAtKey]
            }),
            Type = nameof(DriveItem)
        }).ToList();

        return _cloudRestService.SendUnprotectedObjectsAsync(unprotectedObjects,
            task.CancellationSource.Token);
    }
    
    private Task<bool> DeleteUnprotectedObjectsAsync(ISharePointCloudTask task, IReadOnlyDictionary<string, DriveItem> protectedItems)
    {
        // Deletion needs only the ExternalSourceId; no metadata or type is sent.
        var unprotectedObjects = protectedItems.Select(ui => new UnprotectedObjectRequest()
            { ExternalSourceId = ui.Key })
            .ToList();

        return _cloudRestService.DeleteUnprotectedObjectAsync(unprotectedObjects, task.CancellationSource.Token);
    }

    /// <summary>
    /// In folder move or rename the full subtree must be processed.
    /// The action may be performed directly on the folder,
    /// or in a folder containing it.
    /// Because the changes are online and which folder
    /// was backed up is unknown, it's necessary to check on every folder if it has moved or renamed
    /// </summary>
    /// <param name="task"></param>
    /// <param name="httpMessageHandler"></param>
    /// <param name="concurrentBackupResult"></param>
    /// <param name="protectedContainers"></param>
    /// <param name="decoratedDriveItem"></param>
    /// <param name="privateChannelName"></param>
    private async Task VerifyContainersToReprocess(ISharePointCloudTask task,
        HttpMessageHandler httpMessageHandler,
        ConcurrentQueue<ResultBackupDriveItem> concurrentBackupResult,
        ICollection<ProtectedObjectDetails> protectedContainers,
        DetailsBackupDriveItem decoratedDriveItem, string privateChannelName)
    {
        // Only folders have a subtree to reprocess; files return at once.
        if (!decoratedDriveItem.DriveItem.IsDriveFolder())
        {
            return;
        }

        if (decoratedDriveItem.Action is Office365ChangeType.Move or Office365ChangeType.Rename
            or Office365ChangeType.Undelete )
        {
            // Verify the root folder itself
            await ReprocessContainer(task, httpMessageHandler, concurrentBackupResult,
                                    protectedContainers, decoratedDriveItem.Drive, decoratedDriveItem.DriveItem.Id!, privateChannelName);

            // The old path of the folder is required to find which protected containers sat under
            // it.
            if (decoratedDriveItem.LastVersion == null)
            {
                throw new InvalidOperationException("LastVersion cannot be null");
            }
            
            // Example: Path "/drive/root:/A" and Name "B" give "/drive/root:/A/B". The folder's own
            // path or a path below it matches, not a sibling such as "/drive/root:/A/B2".
            string lastVersionPath = $"{decoratedDriveItem.LastVersion.Path}/{decoratedDriveItem.LastVersion.Name}";

            // Now, verify its subfolders
            foreach (var c in protectedContainers
                         .Where(c => c != null && c.Path != null && (c.Path == lastVersionPath || c.Path.StartsWith(lastVersionPath + "/")))
                         .OrderBy(c => c.Path.Count(ch => ch == '/')))
            {
                await ReprocessContainer(task, httpMessageHandler, concurrentBackupResult,
                    protectedContainers, decoratedDriveItem.Drive, c.ExternalSourceId, privateChannelName);
            }
        }
    }

    /// <summary>
    /// In folder move, rename/undelete the full subtree must be processed.
    /// The action may be performed directly on the folder,
    /// or in a folder containing it.
    /// Because the changes are online and which folder
    /// was backed up is unknown, it's necessary to check on every folder if it has moved or renamed/recovered.
    /// </summary>
    private async Task ReprocessContainer(ISharePointCloudTask cloudTask,
        HttpMessageHandler httpMessageHandler,
        ConcurrentQueue<ResultBackupDriveItem> concurrentBackupResult,
        ICollection<ProtectedObjectDetails> protectedContainers,
        Drive drive, string externalSourceId, string privateChannelName)
    {
        List<DriveItem>? itemsIntoFolder;
        try
        {
            itemsIntoFolder = await _documentLibraryFeatureHelper
                .GetDriveChildrenAsync(_graphClient, cloudTask.SiteExternalSourceId!, drive.Id!, externalSourceId,
                    cloudTask.CancellationSource.Token)
                .Select(item =>
                {
                    // Each child counts toward progress as one file or one folder; other kinds add
                    // nothing.
                    _featureHelper.SetProgress(cloudTask, null,
                        item.IsDriveFile() ? 1 : 0,
                        item.IsDriveFolder() ? 1 : 0,
                        null, null);
                    return item;
                })
                .ToListAsync();
        }
        catch (ServiceException serviceException)
            when (serviceException.IsMatch("itemNotFound"))
        {
            return;
        }

        // Each child is sent through the backup flow paired with the drive and a null token. Every
        // result is queued, and Sink.Seq holds the stream open until all children are done.
        var source = Source.From(
            itemsIntoFolder.Select(child => ((Drive?) drive, (SynchronizationToken?) null, child)))
            .Via(BackupFlow(concurrentBackupResult, protectedContainers, cloudTask, httpMessageHandler,
                privateChannelName))
            .Via(Flow.Create<ResultBackupDriveItem>()
                .Select(result =>
                {
                    concurrentBackupResult.Enqueue(result);
                    return result;
                }));

        await source.RunWith(Sink.Seq<ResultBackupDriveItem>(), _featureHelper.ActorMaterializer);
    }

}

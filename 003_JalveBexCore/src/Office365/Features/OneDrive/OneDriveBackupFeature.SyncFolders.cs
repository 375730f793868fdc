/*
 * Supplies the Akka.Streams pieces of a OneDrive backup run and builds per-file metadata requests.
 * GetSourceAsync fetches a folder's incremental changes. If the sync token is rejected, it
 * switches the run to a full backup. It then emits still-unprotected items followed by the fetched
 * changes. SynchronizeDriveFolder is a flow that tags each item with a change type, runs folder
 * actions one at a time for tagged items and passes Unknown items through. CreateMetadataRequest
 * turns a file item into the request describing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Collections;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using FileMetadataRequest = JalveBex.Core.Selridor.DTO.Request.FileMetadataRequest;
using TaskState = JalveBex.Core.Tasks.TaskState;
using Serilog;

namespace JalveBex.Core.Office365.Features.OneDrive;

public sealed partial class OneDriveBackupFeature : BackupFeatureAkkaBase<DriveItem, DriveItem>, IBackupTask
{
    private readonly IDriveItemProvider _driveItemProvider = driveItemProvider;
    private readonly IPublicCloudRestService _cloudRestService = cloudRestService;

    private Flow<DriveItem, (DriveItem driveItem, Office365ChangeType singOffice365ChangeType, bool success, bool isFinish, Exception serviceException), NotUsed> SynchronizeDriveFolder(
        ICloudTask task,
        LockingList<ProtectedObjectDetails> workingContainers)
    {
        return Flow.FromGraph(GraphDsl.Create(builder =>
        {
            // A Broadcast with one output and the one-input Merge on mergeOneDriveFolders only
            // pass elements through, giving the graph a single inlet and outlet for the FlowShape.
            var broadcast = builder.Add(new Broadcast<DriveItem>(1));

            var mergeOneDriveFolders = builder.Add(new Merge<(DriveItem driveItem, Office365ChangeType singOffice365ChangeType, bool
        success, bool isFinish, Exception serviceException)>(1));

            // Two outputs feed complementary filters, so each tagged item leaves through exactly
            // one branch. Broadcast emits only when both branches pull, so the slower branch sets
            // the pace.
            var driveFolders = builder.Add(new Broadcast<(DriveItem driveItem,
                Office365ChangeType singOffice365ChangeType,
                ProtectedObjectDetails protectedObjectDetails,
                ProtectedObjectDetails containerProtectedObjectDetails)>(2));

            var mergeFinal = builder.Add(new Merge<(DriveItem driveItem, Office365ChangeType singOffice365ChangeType, bool success, bool
        isFinish, Exception serviceException)>(2));

            var filterOutDriveFolders = Flow.Create<(DriveItem driveItem, Office365ChangeType singOffice365ChangeType, ProtectedObjectDetails protectedObjectDetails, ProtectedObjectDetails containerProtectedObjectDetails)>().Where(current => current.Item2 != Office365ChangeType.Unknown);

            // Unknown items skip ExecuteDriveFolderAction and are reported with success and
            // isFinish false and no exception.
            var filterInDriveFolders = Flow.Create<(DriveItem driveItem, Office365ChangeType singOffice365ChangeType, ProtectedObjectDetails protectedObjectDetails, ProtectedObjectDetails containerProtectedObjectDetails)>().Where(current => current.Item2 == Office365ChangeType.Unknown).Select(current => (current.Item1, current.Item2, false, false, (Exception) null));

            var decorateDriveFolderWithAction = Flow.FromFunction(DecorateDriveFolderWithAction(workingContainers, task));

            // Parallelism 1 runs one folder action at a time, and results keep arrival order.
            var driveFolderAction = Flow.Create<(DriveItem driveItem, Office365ChangeType singOffice365ChangeType, ProtectedObjectDetails protectedObjectDetails, ProtectedObjectDetails containerProtectedObjectDetails)>()
                .SelectAsync(1, ExecuteDriveFolderAction);
            
            // Main path for tagged items. The Unknown branch, wired from driveFolders on the next
            // statement, rejoins it at mergeFinal.
            builder.From(broadcast).Via(decorateDriveFolderWithAction).Via(driveFolders).Via(filterOutDriveFolders)
                .Via(driveFolderAction).Via(mergeFinal).To(mergeOneDriveFolders);
            builder.From(driveFolders).Via(filterInDriveFolders).To(mergeFinal);
            
            return new FlowShape<DriveItem, (DriveItem driveItem, Office365ChangeType singOffice365ChangeType, bool success, bool
        isFinish, Exception serviceException)>(broadcast.In, mergeOneDriveFolders.Out);
        }));
    }


    private async Task<Source<DriveItem, NotUsed>> GetSourceAsync(
        ICloudTask task,
        ICollection<DriveItem> unprotectedItems,
        string userId, string parentFolderId, SynchronizationToken synchronizationToken, CancellationToken cancellationToken)
    {
        var officeItems = new HashSet<DriveItem>();

        var getIncrementalChanges = true;
        // Repeats until a change list is fetched. After a resyncRequired error, the retry runs
        // with a null token and the full-backup flags set. Any other ServiceException propagates
        // to the caller.
        do
        {
            try
            {
                var driveItems = await _driveItemProvider.GetIncrementalChangesListAsync(userId, parentFolderId,
                    synchronizationToken, cancellationToken);
                // The key !IsDriveFolder() is false for folders, and false sorts before true, so
                // folders precede files in the ordered sequence.
                officeItems = driveItems.OrderBy(o => !o.IsDriveFolder()).ToHashSet();
                getIncrementalChanges = false;
            }
            catch (ServiceException serviceException) when (serviceException.IsMatch("resyncRequired"))
            {
                Logger.WarningWithSource(serviceException,
                    "Can't get changes using a synchronization token. Making full backup",
                    nameof(OneDriveBackupFeature), nameof(GetSourceAsync));
                // Switches the task on the service first, then resets the local token, the cached
                // tokens and both full-backup flags before retrying.
                await _cloudRestService.ChangeTaskToFullBackupAsync(task.Guid, task.CancellationSource.Token);
                synchronizationToken = null;
                SynchonizationTokens.Clear();
                task.Options.ForceFullBackup = true;
                ForceFullBackup = true;
            }
        } while (getIncrementalChanges);

        // Ids the change list marks as deleted. They are used to drop matching unprotected items
        // so those are not re-emitted.
        var deletedItemsId = officeItems.Where(w => w.Deleted?.State == "deleted").Select(s => s.Id).ToHashSet();

        // Unprotected items are emitted first, then all fetched changes. An id present in both is
        // emitted twice unless it is marked deleted.
        return Source.From(unprotectedItems.Where(w => !deletedItemsId.Contains(w.Id)))
            .Concat(Source.From(officeItems));
    }

    private async Task SendTaskStageAsync(string taskId, TaskStage stage, CancellationToken cancellationToken)
    {
        // A Continue state whose only payload is the new stage.
        var command = new TaskState {Stage = stage, StateType = TaskStateType.Continue};
        await _cloudRestService.SendTaskStateAsync(taskId, command, cancellationToken);
    }
    
    public static FileMetadataRequest CreateMetadataRequest(DriveItem driveItem, string parentGuid = null)
    {
        // driveItem.File is dereferenced, so the item must be a file. A null or empty QuickXorHash
        // throws HashMissingException carrying the item id.
        var hashValue = driveItem.File.Hashes?.QuickXorHash;
        if (string.IsNullOrEmpty(hashValue))
        {
            throw new HashMissingException(driveItem.Id);
        }

        var lastModifiedDateTime = driveItem.LastModifiedDateTime;
        if (lastModifiedDateTime == null)
        {
            throw new InvalidOperationException("Missing LastModifiedDateTime");
        }

        var onDriveItemGuid = driveItem.Id;
        var title = driveItem.Name;
        // An item with no parent guid gets an empty container guid.
        var containerGuid = parentGuid ?? "";
        var protectedObjectType = ProtectedObjectType.OneDriveV4File;
        var authorEmail = string.Empty;
        // UtcDateTime has zero offset, so this is Unix milliseconds in UTC. For example,
        // 1970-01-01T00:00:05Z gives 5000.
        long? modifiedAt = new DateTimeOffset(lastModifiedDateTime.Value.UtcDateTime).ToUnixTimeMilliseconds();
        return new FileMetadataRequest(onDriveItemGuid, title, containerGuid, protectedObjectType, authorEmail,
            modifiedAt, hashValue, null, driveItem.Size);
    }
}

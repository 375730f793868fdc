/*
 * Builds the Akka.Streams pieces and helpers for syncing OneDrive folders. The sync flow tags each
 * drive item with a change type, runs the matching action for known changes, and passes unknown
 * ones through untouched. The source builder fetches incremental changes and falls back to a full
 * backup when the token is rejected. The remaining helpers report task stages and build file
 * metadata requests.
 */
using System.Diagnostics.CodeAnalysis;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Collections;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Logging;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.Components.Generic;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Features.OneDrive;

public sealed partial class OneDriveBackupFeature : BackupFeatureAkkaBase<DriveItem, DriveItem>, IBackupTask
{
    /// <summary>
    /// The flow decorates each item through DecorateDriveFolderWithAction and then executes known
    /// changes through ExecuteDriveFolderAction. Both share workingContainers and task. Every input
    /// yields one output tuple carrying download and upload flags plus any exception.
    /// </summary>
    private Flow<DriveItem, (DriveItem Item, Office365ChangeType SyncStatus, bool DownloadSuccessful, bool UploadSuccessful, Exception? ex), NotUsed> SynchronizeDriveFolder(
        ICloudTask task, 
        LockingList<ProtectedObjectDetails> workingContainers)
    {
        return Flow.FromGraph(GraphDsl.Create(builder =>
        {
            var input = builder.Add(new Broadcast<DriveItem>(1));
            var output = builder.Add(new Merge<(DriveItem Item, Office365ChangeType SyncStatus, bool DownloadSuccessful, bool UploadSuccessful, Exception? ex)>(1));

            // The two-way broadcast sends every decorated element to both filters. Their Where
            // predicates are exact complements, so each element leaves through only one branch and
            // mergeBack receives it once.
            var typeSwitch = builder.Add(new Broadcast<(DriveItem Item, Office365ChangeType SyncStatus, ProtectedObjectDetails MetadataUpdate, ProtectedObjectDetails? ContainerdUpdate)>(2));
            var mergeBack = builder.Add(new Merge<(DriveItem Item, Office365ChangeType SyncStatus, bool DownloadSuccessful, bool UploadSuccessful, Exception? ex)>(2));

            var matchedTypeFilter = Flow.Create<(DriveItem Item, Office365ChangeType SyncStatus, ProtectedObjectDetails MetadataUpdate, ProtectedObjectDetails? ContainerdUpdate)>()
                .Where(current => current.SyncStatus != Office365ChangeType.Unknown);

            // Unknown change types skip action execution and come out with both success flags
            // false and no exception.
            var unknownTypePullThrough = Flow.Create<(DriveItem Item, Office365ChangeType SyncStatus, ProtectedObjectDetails MetadataUpdate, ProtectedObjectDetails? ContainerdUpdate)>()
                .Where(current => current.SyncStatus == Office365ChangeType.Unknown)
                .Select(current => (current.Item, current.SyncStatus, false, false, (Exception?)null));

            var matchServerAndMetadata = DecorateDriveFolderWithAction(workingContainers, task);
            var actionExecution = ExecuteDriveFolderAction(task, workingContainers);

            //Routing order:
            builder.From(input).Via(matchServerAndMetadata).Via(typeSwitch).Via(matchedTypeFilter).Via(actionExecution).Via(mergeBack).To(output);
            // This wires the broadcast's second outlet, so unknown items rejoin the main output
            // through mergeBack.
            builder.From(typeSwitch).Via(unknownTypePullThrough).To(mergeBack);

            return new FlowShape<DriveItem, (DriveItem Item, Office365ChangeType SyncStatus, bool DownloadSuccessful, bool UploadSuccessful, Exception? ex)>(input.In, output.Out);
        }));
    }

    private async Task<Source<DriveItem, NotUsed>> GetSourceAsync(ICloudTask task, 
        ICollection<DriveItem> unprotectedItems,
        string userId, 
        string parentFolderId, 
        SynchronizationToken? synchronizationToken, 
        CancellationToken cancellationToken)
    {
        var officeItems = new HashSet<DriveItem>();
        var getIncrementalChanges = true;
        // The loop repeats only after a resyncRequired failure. It then retries with a null token,
        // which requests changes without a token.
        do
        {
            try
            {
                var items = await _driveItemProvider.GetIncrementalChangesListAsync(userId, parentFolderId, synchronizationToken, cancellationToken);

                // Folders are sorted ahead of files because false orders before true.
                officeItems = items.OrderBy(o => !o.IsDriveFolder()).ToHashSet();

                getIncrementalChanges = false;
            }
            catch (ServiceException serviceException) when (serviceException.IsMatch("resyncRequired"))
            {
                Logger.WarningWithSource(serviceException, "Can't get changes using a synchronization token. Making full backup");

                // The server is told the task is now a full backup before local state is reset.
                // The cached tokens and both ForceFullBackup flags are then cleared or set, so
                // later calls do not reuse a stale token.
                await _cloudRestService.ChangeTaskToFullBackupAsync(task.Guid, task.CancellationSource.Token);

                synchronizationToken = null;
                SynchonizationTokens.Clear();
                task.Options.ForceFullBackup = true;
                ForceFullBackup = true;
            }
        } while (getIncrementalChanges);

        // These are the IDs the change list marks as deleted. They are used to drop matching items
        // from the unprotected list.
        var deletedItemsId = officeItems.Where(w => w.Deleted?.State == "deleted").Select(s => s.Id).ToHashSet();

        // The stream emits the remaining unprotected items first, then all fetched changes,
        // including the deleted entries.
        return Source.From(unprotectedItems.Where(w => !deletedItemsId.Contains(w.Id)))
            .Concat(Source.From(officeItems));
    }

    private async Task SendTaskStageAsync(string taskId, TaskStage stage, CancellationToken cancellationToken = default(CancellationToken))
    {
        await _cloudRestService.SendTaskStateAsync(taskId, new TaskState
        {
            StateType = TaskStateType.Stage,
            Stage = stage
        }, cancellationToken);
    }


    /// <summary>
    /// This requires a non-empty QuickXorHash and a LastModifiedDateTime, throwing
    /// HashMissingException or InvalidOperationException otherwise. The request has an empty
    /// summary name and a null argument in its eighth position.
    /// </summary>
    [SuppressMessage("ReSharper", "PossibleInvalidOperationException")]
    public static FileMetadataRequest CreateMetadataRequest(DriveItem driveItem, string parentGuid = null)
    {
        var hash = driveItem.File.Hashes?.QuickXorHash;
        if (string.IsNullOrEmpty(hash))
        {
            throw new HashMissingException(driveItem.Id);
        }

        if (driveItem.LastModifiedDateTime == null)
        {
            throw new InvalidOperationException("Missing LastModifiedDateTime");
        }

        var fileName = driveItem.Name;
        // A null parentGuid gives an empty directory ID.
        var directoryId = parentGuid ?? "";
        var summaryName = string.Empty;
        // The modified time is converted to UTC before becoming Unix milliseconds.
        var modifiedDate = driveItem.LastModifiedDateTime!.GetValueOrDefault().UtcDateTime.ToUnixTimeMilliseconds();

        return new FileMetadataRequest(driveItem.Id, fileName, directoryId, ProtectedObjectType.File, summaryName, modifiedDate, hash,
            null, driveItem.Size, CloudVersion.NodeStorage);
    }
}

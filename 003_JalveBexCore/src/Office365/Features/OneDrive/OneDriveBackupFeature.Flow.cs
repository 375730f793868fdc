using System.Collections.Concurrent;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Collections;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using FileMetadataRequest = JalveBex.Core.Selridor.DTO.Request.FileMetadataRequest;
using TaskStage = JalveBex.Core.Cloud.Models.TaskStage;
using Serilog;

namespace JalveBex.Core.Office365.Features.OneDrive;

/// <summary>
/// The run of the drive backup and the steps of it that no other part of the class holds: how a
/// file's change is found, how a moved file leaves its old folder, how the metadata of a batch of
/// files is sent.
/// </summary>
public sealed partial class OneDriveBackupFeature
{
    /// <summary>
    /// The drive's top container, then the changes of the drive since the last run (all items on
    /// the first run or a full backup), with the items earlier runs could not back up: first the
    /// folders, one at a time, so that each file finds its folder's container, then the files. The
    /// drive's delta token is kept for the next run, and the items of folders that were moved or
    /// restored are backed up again.
    /// </summary>
    public override async Task StartFlow(ICloudTask task)
    {
        var cancellationToken = task.CancellationSource.Token;
        FeatureName = "onedrive";

        await SendTaskStageAsync(task.Guid, TaskStage.ONEDRIVE_COLLECTING, cancellationToken);

        var rootId = await _driveItemProvider.GetRootIdAsync(user.Id, null, cancellationToken);
        var root = await RestoreContainerAsync(task, FeatureName, rootId);
        WorkingContainers = new LockingList<ProtectedObjectDetails>(
            await GetSynchronizedContainersAsync(root, cancellationToken).ToListAsync(cancellationToken));

        // The drive's root is the top container itself and is not backed up as a folder.
        var source = (await GetSourceAsync(task, UnprotectedItems.Values, user.Id, null, GetGlobalSynchronizationTokenOrEmpty(), cancellationToken))
            .Where(item => item.Root == null);

        await SendTaskStageAsync(task.Guid, TaskStage.ONEDRIVE_PROCESSING, cancellationToken);

        var containersToSynchronize = new ConcurrentDictionary<string, ProtectedObjectDetails>();
        AddContainerToSynchronizeEventHandler += (_, container) =>
        {
            if (container != null)
            {
                containersToSynchronize[container.ExternalSourceId ?? container.Guid] = container;
            }
        };

        var postBackup = PostBackupFlow(task);

        await source
            .Where(item => item.IsDriveFolder())
            .Select(folder =>
            {
                _featureHelper.SetProgress(task, totalDirectories: 1);
                return folder;
            })
            .Via(SynchronizeDriveFolder(task, WorkingContainers))
            .Select(result => postBackup((result.driveItem, result.singOffice365ChangeType, result.success, result.isFinish)))
            .RunWith(Sink.Ignore<(DriveItem, Office365ChangeType, bool, bool)>(), ActorMaterializer);

        await source
            .Where(item => item.IsDriveFile())
            .Select(file =>
            {
                _featureHelper.SetProgress(task, totalObjects: 1);
                return file;
            })
            .Via(GetMissingHashFlow(user.Id))
            .Via(SynchronizeDriveFile(task, WorkingContainers, user))
            .Select(result => postBackup((result.Item1, result.Item2, result.Item3, result.Item4)))
            .RunForeach(result => TrackUnprotectedItem(result.folder, result.processed || result.dependencyFailed), ActorMaterializer);

        TrySetGlobalSynchronizationToken(_driveItemProvider.SynchronizationToken);

        await BackupContainersAsync(task, containersToSynchronize.Values.Where(c => !c.Deleted).ToList(), user);
    }

    /// <summary>
    /// Each file with its folder's container, its change and its record on the server (the live one
    /// last given for its id): Delete for a deleted file that has a record, None for a file in step
    /// with its record, Move when the record is in another folder, Update otherwise; Unknown when
    /// its folder is not known or the file could not be looked at (the error is kept).
    /// </summary>
    private Flow<DriveItem, (ProtectedObjectDetails, DriveItem, Office365ChangeType, ProtectedObjectDetails), NotUsed> DecorateDriveFileWithAction(
        ICloudTask task, LockingList<ProtectedObjectDetails> workingContainers)
    {
        return Flow.Create<DriveItem>()
            .SelectAsync(1, async file =>
            {
                try
                {
                    var parent = workingContainers.FirstOrDefault(c =>
                        !c.Deleted && (c.NewExternalSourceId ?? c.ExternalSourceId) == file.ParentReference?.Id);

                    // A full backup sends every file again without looking at its record.
                    if (task.Options.ForceFullBackup && !IsDeleted(file))
                    {
                        return (parent, file, parent == null ? Office365ChangeType.Unknown : Office365ChangeType.Update, (ProtectedObjectDetails)null);
                    }

                    var lastVersion = (await _cloudRestService.GetProtectedObjectsByExternalIdAsync(file.Id, task.CancellationSource.Token))
                        .LastOrDefault(r => !r.Deleted);

                    if (IsDeleted(file))
                    {
                        return (parent, file, IsExists(lastVersion) ? Office365ChangeType.Delete : Office365ChangeType.None, lastVersion);
                    }

                    if (parent == null)
                    {
                        Logger.Error("Parent '{Id}' not exists for file '{File}'", file.ParentReference?.Id, file.Id);
                        return (parent, file, Office365ChangeType.Unknown, lastVersion);
                    }

                    if (!IsExists(lastVersion))
                    {
                        return (parent, file, Office365ChangeType.Update, lastVersion);
                    }

                    if (file.FileSystemInfo?.LastModifiedDateTime != null && IsSynchronized(file, lastVersion, parent))
                    {
                        return (parent, file, Office365ChangeType.None, lastVersion);
                    }

                    return (parent, file, IsMoved(file, lastVersion, parent) ? Office365ChangeType.Move : Office365ChangeType.Update, lastVersion);
                }
                catch (Exception exception)
                {
                    if (TaskStateHandler.ShouldInterruptTask(exception))
                    {
                        throw;
                    }

                    Logger.ErrorWithSource(exception, "has thrown an exception", nameof(OneDriveBackupFeature), nameof(DecorateDriveFileWithAction));
                    ErrorHandler.SetError(file.Id, exception);
                    return ((ProtectedObjectDetails)null, file, Office365ChangeType.Unknown, (ProtectedObjectDetails)null);
                }
            });
    }

    /// <summary>
    /// A file moved to another folder gets its record there from its metadata; its record in the
    /// old folder is removed first, so the file is not kept in both. A record that cannot be
    /// removed is logged and left.
    /// </summary>
    private Flow<(ProtectedObjectDetails, DriveItem, Office365ChangeType, ProtectedObjectDetails), (ProtectedObjectDetails, DriveItem, Office365ChangeType, ProtectedObjectDetails), NotUsed> MoveFileFlow(
        CancellationToken cancellationToken)
    {
        return Flow.Create<(ProtectedObjectDetails Parent, DriveItem Item, Office365ChangeType ChangeType, ProtectedObjectDetails LastVersion)>()
            .SelectAsync(1, async current =>
            {
                if (current.ChangeType != Office365ChangeType.Move || current.LastVersion == null)
                {
                    return current;
                }

                try
                {
                    await _cloudRestService.DeleteProtectedObjectAsync(current.LastVersion.Guid, cancellationToken);
                }
                catch (Exception exception)
                {
                    if (TaskStateHandler.ShouldInterruptTask(exception))
                    {
                        throw;
                    }

                    Logger.WarningWithSource(exception, "Record '{Guid}' of moved file '{Id}' was not removed",
                        nameof(OneDriveBackupFeature), nameof(MoveFileFlow), current.LastVersion.Guid, current.Item.Id);
                }

                return current;
            });
    }

    /// <summary>
    /// Sends the metadata of a batch of files in one call and pairs each with the server's answer
    /// (its protected object and new version). Of several changes of one file in the batch only the
    /// newest is sent; the older ones go on as skipped. A file whose metadata cannot be made or
    /// that the server refused gets an answer that is not valid, and its error is kept.
    /// </summary>
    private Flow<IEnumerable<(ProtectedObjectDetails, DriveItem, Office365ChangeType, ProtectedObjectDetails)>,
        List<(ProtectedObjectDetails, DriveItem, Office365ChangeType, ProtectedObjectDetails, FileMetadataResponse, bool)>, NotUsed> SendMetadataFiles(
        CancellationToken cancellationToken)
    {
        return Flow.Create<IEnumerable<(ProtectedObjectDetails, DriveItem, Office365ChangeType, ProtectedObjectDetails)>>()
            .SelectAsync(1, async batch =>
            {
                var results = new List<(ProtectedObjectDetails, DriveItem, Office365ChangeType, ProtectedObjectDetails, FileMetadataResponse, bool)>();
                var requests = new Dictionary<string, ((ProtectedObjectDetails Parent, DriveItem Item, Office365ChangeType ChangeType, ProtectedObjectDetails LastVersion) Entry, FileMetadataRequest Request)>();

                foreach (var changes in batch.GroupBy(c => c.Item2.Id))
                {
                    var ordered = changes.OrderByDescending(c => c.Item2.LastModifiedDateTime).ToList();
                    results.AddRange(ordered.Skip(1).Select(c => (c.Item1, c.Item2, c.Item3, c.Item4, (FileMetadataResponse)null, true)));

                    var newest = ordered[0];
                    try
                    {
                        requests[newest.Item2.Id] = (newest, CreateMetadataRequest(newest.Item2, newest.Item1?.Guid));
                    }
                    catch (Exception exception)
                    {
                        Logger.ErrorWithSource(exception, "has thrown an exception for object: {@fileMetadata}",
                            nameof(OneDriveBackupFeature), nameof(SendMetadataFiles), newest.Item2.Id);
                        ErrorHandler.SetError(newest.Item2.Id, new CannotCreateMetadataException(exception));
                        results.Add((newest.Item1, newest.Item2, newest.Item3, newest.Item4, NotValid(newest.Item2.Id), false));
                    }
                }

                if (requests.Count > 0)
                {
                    await foreach (var response in _cloudRestService.SendMetadataFilesAsync(requests.Values.Select(r => r.Request).ToList(), cancellationToken))
                    {
                        if (response.ExternalSourceId == null || !requests.Remove(response.ExternalSourceId, out var sent))
                        {
                            continue;
                        }

                        if (!response.IsValid)
                        {
                            ErrorHandler.SetError(sent.Entry.Item.Id,
                                new CannotCreateMetadataException(new InvalidOperationException("The server did not take the metadata")));
                        }

                        results.Add((sent.Entry.Parent, sent.Entry.Item, sent.Entry.ChangeType, sent.Entry.LastVersion, response, false));
                    }

                    // Files the server gave no answer for.
                    foreach (var (entry, _) in requests.Values)
                    {
                        ErrorHandler.SetError(entry.Item.Id,
                            new CannotCreateMetadataException(new InvalidOperationException("The server did not answer for the metadata")));
                        results.Add((entry.Parent, entry.Item, entry.ChangeType, entry.LastVersion, NotValid(entry.Item.Id), false));
                    }
                }

                return results;
            });

        static FileMetadataResponse NotValid(string externalSourceId) => new()
        {
            IsValid = false,
            ExternalSourceId = externalSourceId,
            ProtectedObjectGuid = string.Empty,
            ProtectedObjectVersionGuid = string.Empty
        };
    }
}

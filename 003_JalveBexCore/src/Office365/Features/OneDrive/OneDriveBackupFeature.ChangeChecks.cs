using System;
using System.Diagnostics.CodeAnalysis;
using Akka;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Collections;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Akka.Streams.Dsl.Internal;
using Akka.Util;
using ProtectedObjectDetails = JalveBex.Core.Selridor.DTO.ProtectedObjectDetails;

namespace JalveBex.Core.Office365.Features.OneDrive;

public sealed partial class OneDriveBackupFeature : BackupFeatureAkkaBase<Microsoft.Graph.DriveItem, Microsoft.Graph.DriveItem>, IBackupTask
{
    // Another version of ExecuteDriveFolderAction, written for change types and store calls this code does not
    // have; the one built is in OneDriveBackupFeature.FolderAction.cs (the helpers below are built).
#if ONEDRIVE_FOLDER_CHANGE_FLOW
    /// <summary>
    /// Runs each folder change one at a time (parallelism 1) and turns every failure into a result
    /// tuple, so one bad folder never fails the stream.
    /// </summary>
    private Flow<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails), (DriveItem, Office365ChangeType, bool, bool, Exception), NotUsed> ExecuteDriveFolderAction(ICloudTask task, LockingList<ProtectedObjectDetails> workingContainers) =>
        Flow.Create<(DriveItem Folder, Office365ChangeType ChangeType, ProtectedObjectDetails Parent, ProtectedObjectDetails currentVersion)>()
            .SelectAsync(1, async entry =>
            {
                try
                {
                    switch (entry.ChangeType)
                    {
                        case Office365ChangeType.New:
                            // Last-seen is recorded before creating, so the folder counts as seen
                            // even if creation then throws.
                            await Selridor.UpdateLastSeen(task, entry.Folder.CreateSelridorFileSystemItem(entry.Parent.Guid), entry.Folder.Id);
                            return await CreateDriveFolder(task, entry.Folder, entry.Parent);
                        case Office365ChangeType.Edited:
                            await Selridor.UpdateLastSeen(task, entry.Folder.CreateSelridorFileSystemItem(entry.Parent.Guid), entry.Folder.Id);
                            return await UpdateDriveFolder(task, entry.Folder, entry.Parent);
                        // Deleted folders are only queued in the shared container list here; they
                        // report success without touching the store at this step.
                        case Office365ChangeType.Deleted:
                            workingContainers.Add(entry.currentVersion);
                            return (entry.Folder, Office365ChangeType.Deleted, true, true, null);
                        // An unchanged folder still goes through the delete-container check, so it
                        // is always reported.
                        case Office365ChangeType.NoChange:
                            return await CreateDeleteContainerOperation(task, entry.currentVersion, entry.Folder);
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch (Exception ex)
                {
                    return (entry.Folder, entry.ChangeType, false, false, ex);
                }
            });
#endif


    private static bool IsDeleted(DriveItem item)
    {
        return item.Deleted != null;
    }

    /// <summary>
    /// NotNullWhen lets callers use lastVersion without a null check once this returns true.
    /// </summary>
    private static bool IsExists([NotNullWhen(true)] ProtectedObjectDetails lastVersion)
    {
        return lastVersion != null;
    }

    private static bool IsMoved(DriveItem item, ProtectedObjectDetails lastVersion, ProtectedObjectDetails parent)
    {
        // Assumes lastVersion and parent are non-null; a moved item keeps its Id but gets a
        // different parent Guid.
        return (item.Id == lastVersion.ExternalSourceId || item.Id == lastVersion.NewExternalSourceId) && lastVersion.ParentGuid != parent.Guid;
    }

    private static bool IsRemoved(ProtectedObjectDetails item)
    {
        return item.Deleted;
    }

    private static bool IsRenamed(DriveItem item, ProtectedObjectDetails lastVersion)
    {
        return (item.Id == lastVersion.ExternalSourceId || item.Id == lastVersion.NewExternalSourceId) && item.Name != lastVersion.Name;
    }

    private bool IsSynchronized(DriveItem item, ProtectedObjectDetails lastVersion, ProtectedObjectDetails parent)
    {
        // A null lastVersion makes the Id comparison fail, so the Name check never reads through
        // null.
        if ((item.Id != lastVersion?.ExternalSourceId && item.Id != lastVersion?.NewExternalSourceId) ||
            item.Name != lastVersion.Name ||
            IsDeleted(item) != lastVersion.Deleted)
        {
            return false;
        }

        if (item.ParentReference.Id != parent?.ExternalSourceId ||
            lastVersion.ParentGuid != parent.Guid)
        {
            return false;
        }

        // Folders carry no write date, so matching identity and parent is enough.
        if (item.Folder != null)
        {
            return true;
        }
        else if (item.File != null)
        {
            var lastWriteDate = item.FileSystemInfo.LastModifiedDateTime;
            if (lastWriteDate == null)
            {
                throw new InvalidOperationException("Missing LastModifiedDateTime");
            }
            // Rebuilt at offset zero so the millisecond value compares with the stored date, e.g.
            // 2 s after the epoch gives 2000.
            lastWriteDate = new DateTimeOffset(lastWriteDate.Value.UtcDateTime);
            return lastWriteDate.Value.ToUnixTimeMilliseconds() == lastVersion.LastVersion.LastWriteDate;
        }

        // Items that are neither folder nor file never count as synchronized.
        return false;
    }
}

/*
 * Builds two delegates for the OneDrive backup pipeline. The first compares each source folder
 * with the stored containers and picks an Office365ChangeType for it. The second updates progress
 * counters after the folder has been processed. A stored container is matched by its
 * NewExternalSourceId, falling back to its ExternalSourceId. If classifying a folder fails, the
 * error is recorded under the folder's id and the folder gets Unknown. The post step clears that
 * error once the item reports as processed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using JalveBex.Core.Infrastructure;
using JalveBex.Core.Infrastructure.Collections;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using Polly;
using Polly.Timeout;
using Serilog;
using File = System.IO.File;
using FileAccess = System.IO.FileAccess;

namespace JalveBex.Core.Office365.Features.OneDrive;

public sealed partial class OneDriveBackupFeature : BackupFeatureAkkaBase<DriveItem, DriveItem>, IBackupTask
{
    /// <summary>
    /// Returns a closure over workingContainers and task. Each result tuple carries the folder, the
    /// chosen action, the matched stored object and the live parent container.
    /// </summary>
    private Func<DriveItem, (DriveItem folder, Office365ChangeType action, ProtectedObjectDetails protectedObject, ProtectedObjectDetails parent)> DecorateDriveFolderWithAction(LockingList<ProtectedObjectDetails> workingContainers,
        ICloudTask task)
    {
        return folder =>
        {
            try
            {
                ProtectedObjectDetails parent = workingContainers.FirstOrDefault(container =>
                    (container.NewExternalSourceId ?? container.ExternalSourceId) == folder.ParentReference.Id &&
                    !container.Deleted);
                // A forced full backup marks every folder as Add. It returns the parent but no
                // stored object, so no comparison with earlier state happens.
                if (task.Options.ForceFullBackup)
                {
                    return (folder, Office365ChangeType.Add, null, parent);
                }

                // Deleted containers are filtered out after the immutable snapshot is taken. Among
                // several live matches, the last one in list order wins.
                var protectedObject = workingContainers.Where(c =>
                        (c.NewExternalSourceId ?? c.ExternalSourceId) == folder.Id)
                    .ToImmutableList()
                    .Where(v => !v.Deleted)
                    .LastOrDefault();

                var operationAction = Office365ChangeType.None;
                if (IsDeleted(folder))
                {
                    folder.AdditionalData ??= new Dictionary<string, object>();
                    // Builds the path from the stored object, for example Path "/Docs" and Name
                    // "Old" give "/Docs/Old". With no stored object, both null parts print as
                    // empty, giving "/".
                    folder.AdditionalData["PathObjectDeleted"] = $"{protectedObject?.Path}/{protectedObject?.Name}";

                    // A Delete is produced only when a stored object exists and is not already
                    // synchronized. Otherwise the deleted folder maps to None.
                    operationAction = IsExists(protectedObject)
                        // source item is deleted, check the current item status
                        ? IsSynchronized(folder, protectedObject, parent)
                            ? Office365ChangeType.None
                            : Office365ChangeType.Delete
                        : Office365ChangeType.None;
                }
                else
                {
                    // source item still exists
                    if (parent == null)
                    {
                        // Without a live parent container the folder cannot be placed, so it is
                        // returned as Unknown instead of Add.
                        Logger.Error("Parent '{Id}' not exists for directory '{Directory}'", folder.ParentReference.Id,
                            folder.Id);
                        return (folder, Office365ChangeType.Unknown, protectedObject, parent);
                    }

                    // This fallback also requires ParentGuid to equal the parent's Guid. It does
                    // not exclude deleted containers, so a removed container under the same parent
                    // can be found here and later yield Undelete.
                    if (!IsExists(protectedObject))
                        protectedObject = workingContainers.FirstOrDefault(c =>
                            (c.NewExternalSourceId ?? c.ExternalSourceId) == folder.Id && c.ParentGuid == parent.Guid);

                    if (IsExists(protectedObject))
                    {
                        // The checks run in order and the first match wins: synchronized, removed,
                        // moved, renamed. If none matches, the action stays None.
                        if (IsSynchronized(folder, protectedObject, parent))
                            operationAction = Office365ChangeType.None;
                        else if (IsRemoved(protectedObject))
                            operationAction = Office365ChangeType.Undelete;
                        else if (IsMoved(folder, protectedObject, parent))
                            operationAction = Office365ChangeType.Move;
                        else if (IsRenamed(folder, protectedObject))
                            operationAction = Office365ChangeType.Rename;
                    }
                    else
                    {
                        operationAction = Office365ChangeType.Add;
                    }
                }

                return (folder, operationAction, protectedObject, parent);
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(OneDriveBackupFeature), nameof(DecorateDriveFolderWithAction));
                // The error is keyed by folder id, and PostBackupFlow clears it if the item is
                // later processed.
                ErrorHandler.SetError(folder.Id, ex);

                return (folder, Office365ChangeType.Unknown, null, null);
            }
        };
    }

    /// <summary>
    /// Returns a pass-through step that bumps one progress counter per outcome and returns the same
    /// tuple unchanged.
    /// </summary>
    private Func<(DriveItem folder, Office365ChangeType action, bool processed, bool dependencyFailed), (DriveItem folder, Office365ChangeType action, bool processed, bool dependencyFailed)> PostBackupFlow(ICloudTask task)
    {
        return current =>
        {
            try
            {
                // A failed dependency is counted before the processed check, so it is recorded
                // even for unprocessed items.
                if (current.dependencyFailed)
                    _featureHelper.SetProgress(task, null, null, null, new Counter(null, null, 1, null, null), null);

                // Unprocessed items keep any recorded error and add no further counts.
                if (!current.processed) return current;

                ErrorHandler.ClearError(current.folder.Id);

                // Folders and files use different Counter slots. Unchanged folders fill the fifth
                // slot and changed folders the second. Unchanged files fill the third slot and
                // changed files the first.
                if (current.folder.IsDriveFolder())
                {
                    if (current.action == Office365ChangeType.None)
                        _featureHelper.SetProgress(task, null, null, null, new Counter(null, null, null, null, 1), null);
                    else
                        _featureHelper.SetProgress(task, null, null, null, new Counter(null, 1, null, null, null), null);
                }

                if (current.folder.IsDriveFile())
                {
                    if (current.action == Office365ChangeType.None)
                    {
                        _featureHelper.SetProgress(task, null, null, null, new Counter(null, null, 1, null, null), null);
                    }
                    else
                    {
                        _featureHelper.SetProgress(task, null, null, null, new Counter(1, null, null, null, null), null);
                    }
                }

                return current;
            }
            catch (Exception ex)
            {
                _featureHelper.Logger.ErrorWithSource(ex, "Unknown state for object: {@Current}", nameof(OneDriveBackupFeature), nameof(PostBackupFlow), current);

                // The exception is rethrown after logging, so the failure reaches the caller
                // instead of passing on a half-counted item.
                throw;
            }
        };
    }
}

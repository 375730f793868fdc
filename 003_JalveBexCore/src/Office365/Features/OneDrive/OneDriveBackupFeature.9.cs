/*
 * Applies one folder-level change from the OneDrive sync to the backup's container tree. It
 * reports the result as a tuple of the item, its action, a success flag, a finish flag and any
 * caught exception. The shared workingContainers collection mirrors the stored tree. Delete flags
 * a container and everything under its path, Move and Rename remove the old container and rebuild
 * its subtree under the new parent, Undelete updates the stored container, and Add creates one.
 * Remote changes go through RemoveContainerAsync, CreateContainerAsync and UpdateContainerAsync
 * for the current task, and containers rebuilt by a move are announced through
 * AddContainerToSynchronizeEventHandler.
 */
using JalveBex.Core.Cloud.Helpers;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Metadata;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features.OneDrive;

public sealed partial class OneDriveBackupFeature : BackupFeatureAkkaBase<DriveItem, DriveItem>, IBackupTask
{
    /// <summary>
    /// Every path that leaves the switch through break returns success false with no exception, and
    /// the finish flag is false in every return. A null LastVersion, Parent or container Path is
    /// logged together with the working set and rethrown. Other failures are recorded against the
    /// item's Id and returned, unless TaskStateHandler says the task must stop.
    /// </summary>
    private async Task<(DriveItem DriveItem, Office365ChangeType Action, bool success, bool finish, Exception ex)>
        ExecuteDriveFolderAction((DriveItem folder, Office365ChangeType action, ProtectedObjectDetails? LastVersion,
            ProtectedObjectDetails? Parent) folder)
    {
        try
        {
            switch (folder.action)
            {
                case Office365ChangeType.None:
                    // No change: reported as a success without touching the stored tree.
                    return (folder.folder, folder.action, true, false, null);
                case Office365ChangeType.Delete:
                {
                    ArgumentNullException.ThrowIfNull(folder.LastVersion);
                    // If the remote removal returns false, nothing local changes and the action
                    // counts as failed.
                    var res = RemoveContainerAsync(task, folder.LastVersion).GetAwaiter().GetResult();
                    if (!res)
                        break;
                    // The container is taken out, flagged Deleted and put back, so the working set
                    // keeps it as a deleted entry rather than dropping it.
                    workingContainers.Remove(folder.LastVersion);
                    folder.LastVersion.Deleted = true;
                    workingContainers.Add(folder.LastVersion);
                    // Path holds the parent's path, so Path plus Name is the folder's full path.
                    // For Path "/root" and Name "Docs" this gives "/root/Docs", and containers
                    // whose Path is "/root/Docs" (direct children) or starts with "/root/Docs/"
                    // are flagged too.
                    var delPath = $"{folder.LastVersion.Path}/{folder.LastVersion.Name}";
                    foreach (var workingContainer in workingContainers)
                    {
                        ArgumentNullException.ThrowIfNull(workingContainer.Path);
                        // Matches the folder's own path or a path below it, so a sibling such as
                        // "/a/bc" is not matched for "/a/b".
                        if (workingContainer.Path != delPath && !workingContainer.Path.StartsWith(delPath + "/")) continue;
                        workingContainer.Deleted = true;
                        Logger.Debug(
                            "{@ContainerType} '{@DirectoryName}', path '{@DirectoryPath}', " +
                            "action '{@ActionName}' status 'succeeded'",
                            ContainerType,
                            workingContainer.Name, workingContainer.Path, Office365ChangeType.Delete);
                    }

                    return (folder.folder, folder.action, true, false, null);
                }
                case Office365ChangeType.Move:
                case Office365ChangeType.Rename:
                {
                    ArgumentNullException.ThrowIfNull(folder.LastVersion);
                    var lastVersionFullPath2 = $"{folder.LastVersion.Path}/{folder.LastVersion.Name}";
                    // The subtree is captured before the old container is removed. It holds every
                    // non-deleted container at or below the old full path, sorted by slash count
                    // so shallower folders come first, and keyed by Guid for the parent lookup
                    // below.
                    var sourceByPathContainers = workingContainers.Where(c =>
                    {
                        ArgumentNullException.ThrowIfNull(c.Path);
                        return !c.Deleted && (c.Path == lastVersionFullPath2 ||
                                              c.Path.StartsWith(lastVersionFullPath2 + "/"));
                    }).OrderBy(c => c.Path.Count(ch => ch == '/')).ToDictionary(kvp => kvp.Guid, kvp => kvp);

                    //если перемещаем, удаляем старую папку
                    var res = RemoveContainerAsync(task, folder.LastVersion).GetAwaiter().GetResult();
                    if (!res)
                        break;
                    workingContainers.Remove(folder.LastVersion);
                    ArgumentNullException.ThrowIfNull(folder.Parent);
                    //по новой метаданным создаем папку
                    var par = workingContainers.LastOrDefault(s =>
                        string.Equals(s.Name, folder.folder.Name, StringComparison.OrdinalIgnoreCase) &&
                        s.ParentGuid == folder.Parent.Guid);
                    if (par?.Deleted == true)
                    {
                        // The revived folder is added to workingContainers below, and subfolders of
                        // the moved folder are then recreated under it.
                        folder.LastVersion = await UpdateContainerAsync(task, par.Guid, deleted: false,
                            externalSourceId: folder.folder.Id);
                        if (!IsExists(folder.LastVersion))
                            break;

                        AddContainerToSynchronizeEventHandler.Invoke(this, folder.LastVersion);
                    }
                    else
                    {
                        // A missing LastModifiedDateTime throws InvalidOperationException, which
                        // the general catch logs, records and returns as a failure. The timestamp
                        // is stored as UTC Unix milliseconds.
                        _ = folder.folder.LastModifiedDateTime ??
                            throw new InvalidOperationException("Missing LastModifiedDateTime");
                        folder.LastVersion = await CreateContainerAsync(task, folder.Parent, folder.folder.Name,
                            folder.folder.LastModifiedDateTime!.Value
                                .ToUniversalTime().ToUnixTimeMilliseconds(), folder.folder.Id);
                        AddContainerToSynchronizeEventHandler.Invoke(this, folder.LastVersion);
                    }
                    if (IsExists(folder.LastVersion))
                    {
                        workingContainers.Add(folder.LastVersion);

                        //чтобы пересоздать структуру как на облаке, обновим новые ссылки на папки в рабочих контейнерах 
                        // нового поддерева, когда у родителя change action move, либо rename

                        //чтобы меняя parentGuid, работать не по externalSourceId, а использовать последовательно созданные guid
                        Dictionary<string, ProtectedObjectDetails> sourceGuidsToCreated =
                            new() { { folder.LastVersion.Guid, folder.LastVersion } };
                        // Recreates each captured descendant under its rebuilt parent. The map
                        // starts with only the new folder's Guid, so a direct child, whose
                        // ParentGuid is the old folder's Guid, misses and falls back to the new
                        // folder. Example: A(a) > B(b) > C(c): B misses a and goes under A',
                        // map[b] = B', then C finds b and goes under B'.
                        foreach (var dfc in sourceByPathContainers)
                        {
                            if (!sourceGuidsToCreated.TryGetValue(dfc.Value.ParentGuid, out var actualParent))
                                actualParent = folder.LastVersion;
                            var d = await CreateContainerAsync(task, actualParent, dfc.Value.Name,
                                dfc.Value.LastVersion.LastWriteDate,
                                dfc.Value.ExternalSourceId);
                            if (IsExists(d))
                            {
                                Logger.Debug(
                                    "{@ContainerType} '{@DirectoryName}', path '{@DirectoryPath}', " +
                                    "action '{@ActionName}' status 'succeeded'",
                                    ContainerType,
                                    d.Name, $"{actualParent.Path}/{actualParent.Name}", Office365ChangeType.Add);

                                // Only descendants that were created replace their old entries. If
                                // one fails, it keeps its old entry, and its children fall back to
                                // the new top folder because its Guid never enters the map.
                                workingContainers.Remove(dfc.Value);
                                workingContainers.Add(d);
                                sourceGuidsToCreated[dfc.Key] = d;
                                AddContainerToSynchronizeEventHandler.Invoke(this, d);
                            }
                        }
                    }
                    else
                    {
                        break;
                    }


                    // Once the top folder exists, the move is reported as a success whatever
                    // happened to individual descendants.
                    return (folder.folder, folder.action, true, false, null);
                }
                case Office365ChangeType.Undelete:
                {
                    ArgumentNullException.ThrowIfNull(folder.LastVersion);
                    // The container must already be in the working set; if it is not, the undelete
                    // fails without calling the service.
                    if (!workingContainers.Remove(folder.LastVersion))
                        break;
                    folder.LastVersion =
                        await UpdateContainerAsync(task, folder.LastVersion.Guid, false, folder.folder.Id);
                    if (!IsExists(folder.LastVersion))
                        break;

                    workingContainers.Add(folder.LastVersion);
                    return (folder.folder, folder.action, true, false, null);
                }
                case Office365ChangeType.Add:
                {
                    _ = folder.folder.LastModifiedDateTime ??
                        throw new InvalidOperationException("Missing LastModifiedDateTime");
                    ArgumentNullException.ThrowIfNull(folder.Parent);
                    // Creates the folder under the given parent; no synchronize event is raised in
                    // this branch.
                    folder.LastVersion = await CreateContainerAsync(task, folder.Parent, folder.folder.Name,
                        folder.folder.LastModifiedDateTime!.Value
                            .ToUniversalTime().ToUnixTimeMilliseconds(), folder.folder.Id);

                    if (!IsExists(folder.LastVersion))
                        break;

                    workingContainers.Add(folder.LastVersion);
                    return (folder.folder, folder.action, true, false, null);
                }

                default:
                    break;
            }

            // Reached only through break: the action failed without an exception.
            return (folder.folder, folder.action, false, false, null);
        }
        catch (ArgumentNullException e)
        {
            Logger.ErrorWithSource(e,
                "Error in action: {@action} ,Container: {@container}\n Working containers: {@sourceContainers}",
                nameof(OneDriveBackupFeature), nameof(ExecuteDriveFolderAction),
                folder.action, folder, workingContainers);
            throw;
        }
        catch (Exception e)
        {
            // Exceptions that TaskStateHandler marks as interrupting escape so the task stops.
            // Others are logged and stored in ErrorHandler under the drive item's Id, and the
            // failure tuple carries the exception.
            if (TaskStateHandler.ShouldInterruptTask(e))
                throw;
            Logger.ErrorWithSource(e,
                "has thrown an exception, action: {@action} by workinkContainer: {@workingContainer}",
                nameof(OneDriveBackupFeature), nameof(ExecuteDriveFolderAction),
                folder.action, workingContainers);
            ErrorHandler.SetError(folder.folder.Id, e);
            return (folder.folder, folder.action, false, false, e);
        }
    }
}

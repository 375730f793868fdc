/*
 * Applies one detected change to a OneDrive folder onto the backup's container tree, which is kept
 * in the shared `WorkingContainers` collection and changed in place. `ExecuteDriveFolderAction`
 * receives the folder, its change type, the container from the last backup and the parent
 * container, and branches on the change type. A delete flags the container and all its descendants
 * as deleted. A rename or move removes the old container and then recreates it and its live
 * descendants under the new parent. An add creates a container, and an undelete restores an
 * existing one. The caller gets back a tuple saying whether the action completed, plus the
 * exception when a non-interrupting error was recorded in `ErrorHandler`.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;

namespace JalveBex.Core.Office365.Features.OneDrive;

public sealed partial class OneDriveBackupFeature(
    Serilog.ILogger logger,
    IDriveItemProvider driveItemProvider,
    IPublicCloudRestService cloudRestService,
    IProviderBase<Microsoft.Graph.DriveItem> providerBase,
    FeatureHelper featureHelper,
    Microsoft.Graph.User user,
    IStageProvider stageProvider,
    ErrorHandler errorHandler,
    Configuration configuration,
    TransferTimeHandler transferTimeHandler) : BackupFeatureAkkaBase<Microsoft.Graph.DriveItem, Microsoft.Graph.DriveItem>(logger, featureHelper, driveItemProvider, cloudRestService, errorHandler, configuration, transferTimeHandler, default), IBackupTask
{
    /// <summary>
    /// The tuple's `isSkipped` is false on every return path here, and `exception` is set only by
    /// the generic catch.
    /// </summary>
    private async Task<(Microsoft.Graph.DriveItem folder, Office365ChangeType action, bool isCompleted, bool isSkipped, Exception? exception)> ExecuteDriveFolderAction(
        (Microsoft.Graph.DriveItem folder, Office365ChangeType action, ProtectedObjectDetails? LastVersion, ProtectedObjectDetails? Parent) folder)
    {
        // `isCompleted` stays false unless a branch reaches its success step, so a failed remove,
        // create or update returns "not completed" without an exception.
        var isCompleted = false;
        
        try
        {
            switch (folder.action)
            {
                // No container work is done for this change type; it is reported as completed
                // straight away.
                case Office365ChangeType.None:
                {
                    // virtual event, not need to handle
                    isCompleted = true;
                    break;
                }
                case Office365ChangeType.Delete:
                {
                    // A null previous container throws `ArgumentNullException`, which the first
                    // catch logs and rethrows instead of turning it into a failed result.
                    ArgumentNullException.ThrowIfNull(folder.LastVersion, "folder.LastVersion");
                    
                    // Blocks on the removal; if it returns false, nothing in `WorkingContainers`
                    // changes and the action stays incomplete.
                    var isDeleted = RemoveContainerAsync(Task, folder.LastVersion, CancellationToken.None).GetAwaiter().GetResult();
                    if (isDeleted)
                    {
                        // The entry is removed before `Deleted` is changed and added back
                        // afterwards, so it stays in `WorkingContainers` but is flagged deleted.
                        WorkingContainers.Remove(folder.LastVersion);

                        folder.LastVersion.Deleted = true;
                        WorkingContainers.Add(folder.LastVersion);

                        // Descendants are matched by path prefix. Path "/root" with Name "Docs"
                        // gives "/root/Docs", which matches its children ("/root/Docs") and deeper
                        // levels ("/root/Docs/x"). The added "/" keeps "/root/Docs2" from
                        // matching.
                        var deletedDirectoryFullPath = $"{folder.LastVersion.Path}/{folder.LastVersion.Name}";

                        foreach (var workingContainer in WorkingContainers)
                        {
                            ArgumentNullException.ThrowIfNull(workingContainer.Path, "workingContainer.Path");

                            if (workingContainer.Path == deletedDirectoryFullPath || workingContainer.Path.StartsWith(deletedDirectoryFullPath + "/"))
                            {
                                workingContainer.Deleted = true;

                                Logger.Debug("{@ContainerType} '{@DirectoryName}', path '{@DirectoryPath}', action '{@ActionName}' status 'succeeded'",
                                    ContainerType, workingContainer.Name, workingContainer.Path, Office365ChangeType.Delete);
                            }
                        }
    
                        isCompleted = true;
                    }
                    break;
                }
                case Office365ChangeType.Rename:
                case Office365ChangeType.Move:
                {
                    ArgumentNullException.ThrowIfNull(folder.LastVersion, "folder.LastVersion");
                    // Live descendants are collected before the old container is removed, because
                    // that removal is followed by rebuilding them under the new location.
                    var lastVersionFullPath = $"{folder.LastVersion.Path}/{folder.LastVersion.Name}";
                    var children = WorkingContainers.Where(c =>
                        {
                            ArgumentNullException.ThrowIfNull(c.Path, "c.Path");
                            return !c.Deleted && (c.Path == lastVersionFullPath || c.Path.StartsWith(lastVersionFullPath + "/"));
                        })
                        .OrderBy(c => c.Path.Count(ch => ch == '/'));
                    // Keyed by the old `Guid`; a duplicate `Guid` among the descendants would make
                    // `ToDictionary` throw.
                    var childrenByGuid = children.ToDictionary(kvp => kvp.Guid, kvp => kvp);
                    
                    var isDeleted = RemoveContainerAsync(Task, folder.LastVersion, CancellationToken.None).GetAwaiter().GetResult();
                    if (isDeleted)
                    {
                        WorkingContainers.Remove(folder.LastVersion);
 
                        ArgumentNullException.ThrowIfNull(folder.Parent, "folder.Parent");
                        // Looks for a container with the same name (case-insensitive) under the
                        // new parent; `LastOrDefault` takes the most recently added match.
                        var parent = WorkingContainers.LastOrDefault(s =>
                            string.Equals(s.Name, folder.folder.Name, StringComparison.OrdinalIgnoreCase) &&
                            s.ParentGuid == folder.Parent.Guid);
                        // A match that is not deleted is ignored, and a new container is created
                        // as in the else branch.
                        if (parent != null && parent.Deleted)
                        {
                            // A previously deleted container is restored in place, and the
                            // collected descendants are then recreated under it.
                            folder.LastVersion = await UpdateContainerAsync(Task, parent.Guid, false, folder.folder.Id);
                            // If the restore did not produce an existing container, `break` leaves
                            // the action incomplete and no descendants are recreated.
                            if (!IsExists(folder.LastVersion))
                            {
                                break;
                            }
                        }
                        else
                        {
                            // The else path needs the folder's modification time; throwing here
                            // ends in the generic catch, which records a failed result.
                            if (folder.folder.LastModifiedDateTime == null)
                            {
                                throw new InvalidOperationException("Missing LastModifiedDateTime");
                            }

                            // The modification time is passed as UTC Unix milliseconds.
                            folder.LastVersion = await CreateContainerAsync(Task, folder.Parent, folder.folder.Name,
                                new DateTimeOffset(folder.folder.LastModifiedDateTime.Value.UtcDateTime).ToUnixTimeMilliseconds(),
                                folder.folder.Id);
                        }

                        // Runs on the new or restored container before its existence is checked.
                        AddContainerToSynchronizeEventHandler(this, folder.LastVersion);

                        if (IsExists(folder.LastVersion))
                        {
                            WorkingContainers.Add(folder.LastVersion);


                            // Maps each old container `Guid` to its recreated container. The seed
                            // entry is keyed by the new folder's `Guid`, so direct children, whose
                            // `ParentGuid` is the old folder's `Guid`, fall through to the default
                            // below.
                            var createdContainers = new Dictionary<string, ProtectedObjectDetails>
                            {
                                [folder.LastVersion.Guid] = folder.LastVersion
                            };
                            foreach (var child in childrenByGuid)
                            {
                                // Example: child C has the old folder as parent, finds no entry,
                                // and goes under the new folder. Grandchild G then finds C's
                                // entry, written after C is created. A child whose parent failed
                                // to be recreated also lands directly under the new folder.
                                if (!createdContainers.TryGetValue(child.Value.ParentGuid, out var parentContainer))
                                {
                                    parentContainer = folder.LastVersion;
                                }

                                // The recreated container keeps the old entry's last write date
                                // and external source id.
                                var createdContainer = await CreateContainerAsync(Task, parentContainer,
                                    child.Value.Name, child.Value.LastVersion.LastWriteDate,
                                    child.Value.ExternalSourceId);

                                if (IsExists(createdContainer))
                                {
                                    Logger.Debug(
                                        "{@ContainerType} '{@DirectoryName}', path '{@DirectoryPath}', action '{@ActionName}' status 'succeeded'",
                                        ContainerType, createdContainer.Name,
                                        $"{parentContainer.Path}/{parentContainer.Name}", Office365ChangeType.Add);

                                    // The old descendant entry is replaced by the new one, and the
                                    // map is updated so deeper descendants can find their new
                                    // parent.
                                    WorkingContainers.Remove(child.Value);
                                    WorkingContainers.Add(createdContainer);
                                    createdContainers[child.Key] = createdContainer;
                                    AddContainerToSynchronizeEventHandler(this, createdContainer);
                                }
                            }

                            // Set once the folder itself exists, even if some descendants were not
                            // recreated.
                            isCompleted = true;
                        }
                    }

                    break;
                }
                case Office365ChangeType.Add:
                {
                    if (folder.folder.LastModifiedDateTime == null)
                    {
                        throw new InvalidOperationException("Missing LastModifiedDateTime");
                    }

                    ArgumentNullException.ThrowIfNull(folder.Parent, "folder.Parent");

                    // Unlike rename/move, nothing is looked up in `WorkingContainers` first; a
                    // container is always created under the given parent.
                    folder.LastVersion = await CreateContainerAsync(Task, folder.Parent, folder.folder.Name,
                        new DateTimeOffset(folder.folder.LastModifiedDateTime.Value.UtcDateTime).ToUnixTimeMilliseconds(),
                        folder.folder.Id);

                    if (IsExists(folder.LastVersion))
                    {
                        WorkingContainers.Add(folder.LastVersion);
                        isCompleted = true;
                    }

                    break;
                }
                case Office365ChangeType.Undelete:
                {
                    ArgumentNullException.ThrowIfNull(folder.LastVersion, "folder.LastVersion");
                    
                    // Proceeds only if the previous container was actually in `WorkingContainers`;
                    // otherwise the result is "not completed".
                    if (WorkingContainers.Remove(folder.LastVersion))
                    {
                        // Restores by `Guid`, passing false as the restore path of rename/move
                        // does.
                        folder.LastVersion = await UpdateContainerAsync(Task, folder.LastVersion.Guid, false, folder.folder.Id);
                        if (IsExists(folder.LastVersion))
                        {
                            WorkingContainers.Add(folder.LastVersion);
                            isCompleted = true;
                        }
                    }

                    break;
                }
            }

            return (folder.folder, folder.action, isCompleted, false, null);
        }
        #region Exception handling

        catch (ArgumentNullException exception)
        {
            Logger.ErrorWithSource(exception, "Error in action: {@action} ,Container: {@container}\n Working containers: {@sourceContainers}",
                GetType().Name, nameof(ExecuteDriveFolderAction), folder.action,
                folder, WorkingContainers);
            // Rethrown after logging, so missing required data stops the caller instead of being
            // recorded as a per-item error.
            throw;
        }
        catch (Exception exception)
        {
            // Exceptions the task-state handler treats as interrupting propagate unrecorded.
            if (TaskStateHandler.ShouldInterruptTask(exception))
            {
                throw;
            }

            Logger.ErrorWithSource(exception, "has thrown an exception, action: {@action} by workinkContainer: {@workingContainer}",
                GetType().Name, nameof(ExecuteDriveFolderAction), folder.action, WorkingContainers);
            // The error is recorded against the Graph folder id, and the failure is returned to
            // the caller instead of thrown.
            ErrorHandler.SetError(folder.folder.Id, exception);
            return (folder.folder, folder.action, false, false, exception);
        }
        #endregion

    }
}

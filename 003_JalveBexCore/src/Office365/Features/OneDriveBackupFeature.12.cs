/*
 * Applies one detected OneDrive change to the backup store, for either a single file or a single
 * folder, and reports whether the change took effect. A file deletion removes its protected
 * object, while the content-change types remove any previous object and upload the item's content
 * as a new element. Folder changes create, revive or remove containers through base-class helpers
 * and keep the shared workingContainers list in step, so later folder calls see the updated tree.
 * Moves and renames rebuild every non-deleted descendant under the new location. Cancellation
 * propagates; other failures are logged and returned in the result tuple rather than thrown.
 */
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders;
using Microsoft.Graph;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// Represents a backup feature that is responsible for OneDrive backup.
    /// </summary>
    public sealed partial class OneDriveBackupFeature : BackupFeatureBase<DriveItem, DriveItem>
    {
        #region Methods

        /// <summary>
        /// Returns the input file and change type, with isChanged telling whether the store
        /// accepted the change; isSkip is false on every path, and exception is set only when a
        /// failure was caught. Change types not listed in the switch leave isChanged false.
        /// </summary>
        protected override async Task<(DriveItem driveFile, Office365ChangeType changeType, bool isChanged, bool isSkip, Exception exception)> ExecuteDriveFileAction((DriveItem driveFile, Office365ChangeType changeType, SelridorRestCommunication.DTO.ProtectedObjectDetails containerHistory, SelridorRestCommunication.DTO.ProtectedObjectDetails containerToUpdate) file)
        {
            try
            {
                var isChanged = false;

                switch (file.changeType)
                {
                    case Office365ChangeType.Delete:
                        // The outcome of the delete call becomes the result directly.
                        isChanged = _selridorRestService.DeleteProtectedObject(file.containerHistory.Guid);
                        break;
                    // An unchanged file counts as success without any call to the store.
                    case Office365ChangeType.None:
                        isChanged = true;
                        break;
                    case Office365ChangeType.Update:
                    case Office365ChangeType.Move:
                    case Office365ChangeType.Rename:
                    case Office365ChangeType.Undelete:
                        // The previous object is removed before uploading only when the history
                        // entry has an external source id.
                        if (file.containerHistory?.ExternalSourceId != null)
                        {
                            //OneDrive via MS Graph doesn't return hashes and we need it to create a new version
                            if (string.IsNullOrEmpty(file.driveFile.File.Hashes?.QuickXorHash))
                                file.driveFile.File.Hashes = new Hashes {QuickXorHash = file.containerHistory.LastVersion.QuickXorHash};

                            // This delete result is ignored; the success of this branch depends
                            // only on the upload below.
                            _selridorRestService.DeleteProtectedObject(file.containerHistory.Guid);
                        }

                        // Size.Value throws InvalidOperationException when Size is null, and the
                        // general catch below records that as an error.
                        Logger.Debug("Sending {@fileSize} B of {@itemType} {@fileId} in progress", file.driveFile.Size.Value, ItemType.Value, file.driveFile.Id);

                        // Zero-byte items skip the content request and upload Stream.Null, so
                        // empty files still produce an element.
                        var stream = file.driveFile.Size.Value > 0 ? _driveItemProvider.GetContentStream(null, file.driveFile, task.CancellationSource.Token) : Stream.Null;

                        ElementResponse content;
                        RestResponseObject<ElementResponse> response;

                        // The stream is disposed after the upload, and stream.Length is read for
                        // the log while it is still open.
                        await using (stream)
                        {
                            var element = file.driveFile.ToSelridorElement(CloudName.Value, FeatureName.Value);
                            response = await _selridorRestService.PutStreamAsync<ElementResponse>(task.UserSettings.User.Guid, element, stream, task.CancellationSource.Token);

                            content = response?.Content;
                            // Success needs both a non-null element list and ErrorCode 0. A null
                            // response leaves content null, so the check short-circuits before
                            // reading ErrorCode.
                            isChanged = content?.Elements != null && response.ErrorCode == 0;

                            Logger.Debug("Sent {@fileSize} B of {@itemType} {@fileId}", stream.Length, ItemType.Value, file.driveFile.Id);
                        }

                        break;
                }

                return (file.driveFile, file.changeType, isChanged, false, default);
            }
            catch (SelridorTaskCanceledException)
            {
                // Cancellation is rethrown so the whole task stops instead of recording a per-item
                // error.
                throw;
            }
            catch (AggregateException ex) when (ex.InnerException is ServiceException exception && exception.IsMatch("itemNotFound"))
            {
                Logger.WarningWithSource("item {item} is skip by {errorCode}", file.driveFile.Id, exception.Error.Code);
                return (file.driveFile, file.changeType, false, false, exception);
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception");
                // Other failures are recorded against the drive item id and returned rather than
                // thrown, so the remaining items keep processing.
                ErrorHandler.SetError(file.driveFile.Id, ex);
                return (file.driveFile, file.changeType, false, false, ex);
            }
        }

        /// <summary>
        /// Runs synchronously and wraps its result in Task.FromResult. The async container removal
        /// is blocked on with GetAwaiter().GetResult() and CancellationToken.None, so it cannot be
        /// cancelled partway.
        /// </summary>
        protected override Task<(DriveItem driveFolder, Office365ChangeType changeType, bool isChanged, bool isSkip, Exception exception)> ExecuteDriveFolderAction((DriveItem driveFolder, Office365ChangeType changeType, SelridorRestCommunication.DTO.ProtectedObjectDetails containerHistory, SelridorRestCommunication.DTO.ProtectedObjectDetails containerToUpdate) folder)
        {
            try
            {
                var isChanged = false;
                switch (folder.changeType)
                {
                    case Office365ChangeType.Add:
                        // The new container goes under containerToUpdate, timestamped with the
                        // folder's last modification in Unix milliseconds. It joins
                        // workingContainers only if IsExists confirms it.
                        folder.containerHistory = CreateContainer(task, folder.containerToUpdate, folder.driveFolder.Name, folder.driveFolder.LastModifiedDateTime.Value.ToUnixTimeMilliseconds(), folder.driveFolder.Id);
                        if (IsExists(folder.containerHistory))
                        {
                            workingContainers.Add(folder.containerHistory);
                            isChanged = true;
                        }

                        break;
                    case Office365ChangeType.Delete:
                        if (RemoveContainerAsync(task, folder.containerHistory, CancellationToken.None).GetAwaiter().GetResult())
                            //marked all subFolder as deleted
                        {
                            // Removing and re-adding leaves the list holding the instance that
                            // carries the Deleted flag.
                            workingContainers.Remove(folder.containerHistory);
                            folder.containerHistory.Deleted = true;
                            workingContainers.Add(folder.containerHistory);
                            // For example, Path "/root" and Name "Docs" give "/root/Docs".
                            // Descendants match that path exactly or by the prefix "/root/Docs/",
                            // so a sibling "/root/Docs2" is left alone.
                            var fullPathFolder = folder.containerHistory.Path + "/" + folder.containerHistory.Name;

                            // The loop only sets flags on existing entries and does not add to or
                            // remove from the list while enumerating it.
                            foreach (var container in workingContainers)
                            {
                                if (container.Path == fullPathFolder || container.Path.StartsWith(fullPathFolder + "/"))
                                {
                                    container.Deleted = true;
                                    Logger.Information("{@containerType} '{@directoryName}', path '{@directoryPath}', action '{@actionName}' status 'succeeded'",
                                        ContainerType.Value, container.Name, container.Path, Office365ChangeType.Delete);
                                }
                            }

                            isChanged = true;
                        }

                        break;
                    case Office365ChangeType.None:
                        isChanged = true;
                        break;
                    case Office365ChangeType.Move:
                    case Office365ChangeType.Rename:
                        // The old full path is taken from the history entry before that entry is
                        // removed.
                        var lastVersionFullPath = folder.containerHistory.Path + "/" + folder.containerHistory.Name;

                        // Descendants are captured before removal, ordered by slash count so
                        // parents precede children. For example, "/a/b" has two slashes and comes
                        // before "/a/b/c", which has three. They are then keyed by container Guid.
                        var subFolders = workingContainers.Where(c => !c.Deleted && (c.Path == lastVersionFullPath || c.Path.StartsWith(lastVersionFullPath + "/"))).OrderBy(c => c.Path.Count(ch => ch == '/')).ToDictionary(kvp => kvp.Guid, kvp => kvp);

                        if (RemoveContainerAsync(task, folder.containerHistory, CancellationToken.None).GetAwaiter().GetResult())
                        {
                            workingContainers.Remove(folder.containerHistory);

                            // Looks for a same-named container, ignoring case, under the target
                            // parent. SingleOrDefault throws if more than one matches, and the
                            // general catch records that.
                            var container = workingContainers.SingleOrDefault(s => string.Equals(s.Name, folder.driveFolder.Name, StringComparison.OrdinalIgnoreCase) && s.Parent.Guid == folder.containerToUpdate.Guid);
                            // A deleted container already at the destination is revived instead of
                            // being created again; the captured descendants are not recreated in
                            // this branch.
                            if (container != null && container.Deleted)
                            {
                                folder.containerHistory = UpdateContainer(task, container.Guid, false, folder.driveFolder.Id);
                                if (IsExists(folder.containerHistory))
                                {
                                    workingContainers.Add(folder.containerHistory);
                                    isChanged = true;

                                    AddContainerToSynchronizeEventHandler(this, folder.containerHistory);
                                }
                            }
                            else
                            {
                                // The synchronize handler is notified before IsExists is checked.
                                folder.containerHistory = CreateContainer(task, folder.containerToUpdate, folder.driveFolder.Name, folder.driveFolder.LastModifiedDateTime.Value.ToUnixTimeMilliseconds(), folder.driveFolder.Id);
                                AddContainerToSynchronizeEventHandler(this, folder.containerHistory);
                                if (IsExists(folder.containerHistory))
                                {
                                    workingContainers.Add(folder.containerHistory);
                                    // Maps each old container Guid to its new copy, seeded with
                                    // the moved folder itself.
                                    var newSubFolders = new Dictionary<string, SelridorRestCommunication.DTO.ProtectedObjectDetails>
                                        {[folder.containerHistory.Guid] = folder.containerHistory};
                                    foreach (var subFolder in subFolders)
                                    {
                                        // A subfolder whose old parent was already recreated goes
                                        // under that new copy. Any other subfolder falls back to
                                        // the moved folder's new container.
                                        if (!newSubFolders.TryGetValue(subFolder.Value.Parent.Guid, out var parent))
                                            parent = folder.containerHistory;

                                        // Keeps the subfolder's original last-write date and
                                        // external source id.
                                        var newSubFolder = CreateContainer(task, parent, subFolder.Value.Name, subFolder.Value.LastVersion.LastWriteDate, subFolder.Value.ExternalSourceId);
                                        if (IsExists(newSubFolder))
                                        {
                                            Logger.Information("{@containerType} '{@directoryName}', path '{@directoryPath}', action '{@actionName}' status 'succeeded'",
                                                ContainerType.Value, newSubFolder.Name, parent.Path + "/" + parent.Name, Office365ChangeType.Add);
                                            // The old entry is replaced by the new one, and the
                                            // old Guid is mapped to it so deeper subfolders find
                                            // their new parent.
                                            workingContainers.Remove(subFolder.Value);
                                            workingContainers.Add(newSubFolder);
                                            newSubFolders[subFolder.Key] = newSubFolder;

                                            AddContainerToSynchronizeEventHandler(this, newSubFolder);
                                        };
                                    }

                                    isChanged = true;
                                }
                            }
                        }
                        break;
                    case Office365ChangeType.Undelete:
                        // Revives the container only when its history entry is present in
                        // workingContainers.
                        if (workingContainers.Remove(folder.containerHistory))
                        {
                            folder.containerHistory = UpdateContainer(task, folder.containerHistory.Guid, false, folder.driveFolder.Id);
                            if (IsExists(folder.containerHistory))
                            {
                                workingContainers.Add(folder.containerHistory);
                                isChanged = true;
                            }
                        }

                        break;
                }

                return Task.FromResult((folder.driveFolder, folder.changeType, isChanged, false, default(Exception)));
            }
            catch (SelridorTaskCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The failure is recorded against the folder id and returned, not thrown.
                Logger.ErrorWithSource(ex, "has thrown an exception");
                ErrorHandler.SetError(folder.driveFolder.Id, ex);
                return Task.FromResult((folder.driveFolder, folder.changeType, false, false, ex));
            }
        }


        #endregion
    }
}

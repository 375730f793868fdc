/*
 * Supplies the OneDrive pieces of a backup feature built on BackupFeatureBase, where directories
 * are containers and files are items. It reports task stages to the Selridor REST service as
 * RUNNING states. A stream stage handles renamed items by removing the record of their old parent
 * container. Other helpers build file metadata requests from Graph DriveItems and delete protected
 * objects, logging failures and recording them in ErrorHandler.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Office365.Description;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Exceptions;
using JalveBex.Core.Office365.Helpers;
using JalveBex.Core.Helpers;
using JalveBex.Core.Helpers.DTO;
using JalveBex.Core.Infrastructure;
using JalveBex.Core.Infrastructure.Context;
using JalveBex.Core.Infrastructure.DTO;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.SelridorRestCommunication.Enum.Response;
using Microsoft.Graph;
using MsOffice365.Repository.Adapter.DTO;
using Serilog;

namespace JalveBex.Core.Office365.Features
{
    public sealed partial class OneDriveBackupFeature : BackupFeatureBase<DriveItem, DriveItem>
    {
        /// <summary>
        /// Takes ProtectedObjectDetails as its argument; being private, it can only be subscribed
        /// to or raised inside this class.
        /// </summary>
        private event EventHandler<ProtectedObjectDetails> AddContainerToSynchronizeEventHandler;

        /// <summary>
        /// Each access builds a new Lazy around a constant, so the values never change: directories
        /// as containers, files as items, and the name "onedrive".
        /// </summary>
        internal override Lazy<FileType> ContainerType => new Lazy<FileType>(FileType.DIRECTORY);
        internal override Lazy<string> FeatureName => new Lazy<string>("onedrive");
        internal override Lazy<FileType> ItemType => new Lazy<FileType>(FileType.FILE);

        /// <summary>
        /// Stage reports always carry TaskStateType.RUNNING; only the stage differs between calls.
        /// </summary>
        private async Task SendTaskStageAsync(string taskId, TaskStage stage, CancellationToken cancellationToken)
        {
            await _selridorRestService.SendTaskStateAsync(taskId, new TaskState
                {StateType = TaskStateType.RUNNING, Stage = stage}, cancellationToken);
        }

        /// <summary>
        /// The output tuple drops ParentContainer, which is only needed to remove the old container
        /// record.
        /// </summary>
        private Flow<(DriveItem Item, Office365ChangeType ChangeType, ProtectedObjectDetails ParentContainer, bool
            NameChanged, bool Deleted, Exception Exception), (DriveItem Item, Office365ChangeType ChangeType, bool
            NameChanged, bool Deleted, Exception Exception), NotUsed> RenameFlow(OfficeTaskDetails task)
        {
            // SelectAsync with parallelism 1 handles one element at a time and keeps stream order,
            // so container removals never overlap.
            return Flow.Create<(DriveItem Item, Office365ChangeType ChangeType, ProtectedObjectDetails ParentContainer
                    , bool NameChanged, bool Deleted, Exception Exception)>().SelectAsync(1, async current =>
                {
                    try
                    {
                        // Elements pass through unchanged unless the name changed, the item is not
                        // deleted and the change type is Rename.
                        if (!current.NameChanged || current.Deleted || current.ChangeType !=
                            Office365ChangeType.Rename)
                        {
                            return (current.Item, current.ChangeType, current.NameChanged, current.Deleted,
                                current.Exception);
                        }

                        // A parent container without an ExternalSourceId is not removed, but the
                        // element still passes on.
                        if (current.ParentContainer?.ExternalSourceId != null)
                        {
                            await RemoveContainerAsync(
                                task, current.ParentContainer, task.CancellationSource.Token);
                        }

                        return (current.Item, current.ChangeType, current.NameChanged, current.Deleted,
                            current.Exception);
                    }
                    catch (SelridorTaskCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Cancellation is rethrown above so it fails the stream; any other error
                        // is only logged here.
                        Logger.WarningWithSource(ex, "Can't delete original file", nameof(OneDriveBackupFeature),
                            nameof(RenameFlow));
                        // On failure the element still continues with NameChanged forced to true
                        // and no exception attached.
                        return (current.Item, current.ChangeType, true, current.Deleted, null);
                    }
                });
        }

        /// <summary>
        /// driveItem.File must be non-null. A null parentGuid becomes "". A missing
        /// LastModifiedDateTime gives a null timestamp. The item's own QuickXorHash wins; if it is
        /// empty, the quickXorHash argument is used, else "". For example, an empty item hash with
        /// quickXorHash "abc" sends "abc".
        /// </summary>
        public static FileMetadataRequest CreateMeatadataRequest(
            DriveItem driveItem,
            string parentGuid = null,
            string quickXorHash = null
        ) => new FileMetadataRequest(
            driveItem.Id,
            driveItem.Name,
            parentGuid ?? "",
            FileType.FILE,
            string.Empty,
            driveItem.LastModifiedDateTime?.UtcDateTime.ToUnixTimeMilliseconds(),
            string.IsNullOrEmpty(driveItem.File.Hashes?.QuickXorHash) ? quickXorHash ?? "" : driveItem.File.Hashes?.QuickXorHash ?? ""
            , null);

        /// <summary>
        /// The returned Deleted flag is always false. success is whatever DeleteProtectedObject
        /// returns for the stored object's Guid.
        /// </summary>
        private (DriveItem Item, Office365ChangeType ChangeType, bool success, bool
            Deleted, Exception exception) DeleteItem((DriveItem Item, Office365ChangeType ChangeType,
            ProtectedObjectDetails item, ProtectedObjectDetails parentContainer) current)
        {
            try
            {
                var success = _selridorRestService.DeleteProtectedObject(current.item.Guid);
                return (current.Item, current.ChangeType, success, false, null);
            }
            catch (SelridorTaskCanceledException) { throw; }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(OneDriveBackupFeature),
                    nameof(DeleteItemFlow));
                // The error is recorded under the Graph item Id, not the protected object Guid,
                // and the exception is also returned to the caller.
                ErrorHandler.SetError(current.Item.Id, ex);
                return (current.Item, current.ChangeType, false, false, ex);
            }
        }
    }
}

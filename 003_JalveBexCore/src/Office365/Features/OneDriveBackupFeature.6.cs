/*
 * Builds Akka.NET stream stages that apply one detected OneDrive change to the backup, plus
 * predicates that compare a Graph DriveItem with its last stored version. Every stage takes a
 * tuple of item, change type, last stored version and parent, and emits the item, the change, two
 * flags and any exception. Failures are returned as output elements rather than failing the
 * stream. UploadFilesToBackup sends each file tuple to either the file-system path or the
 * drive-upload path, depending on SaveFileToFileSystem, and merges the results.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Extensions;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Policies;
using JalveBex.Core.SharePoint;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Features
{
    public sealed partial class OneDriveBackupFeature : BackupFeatureBase<DriveItem, DriveItem>
    {
        /// <summary>
        /// Handles file changes. On success the first flag is true and the exception is null; on
        /// failure the first flag reports whether the exception falls into one of the classes
        /// tested below. The second flag is always false here.
        /// </summary>
        private Flow<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails), (DriveItem, Office365ChangeType, bool, bool, Exception), NotUsed> ExecuteDriveFileAction(OfficeTaskDetails task)
        {
            return Flow.Create<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)>()
                .SelectAsync(1, async r =>
                {
                    var (item, change, lastVersion, parent) = r;
                    try
                    {
                        // A change type with no case here falls through and is still reported as a
                        // success.
                        switch (change)
                        {
                            case Office365ChangeType.Add:
                                await ExecuteAddFileUpload(item, parent, task.Identifier, task.BackupPointIdentifier);
                                break;
                            case Office365ChangeType.Modify:
                                await ExecuteModifyFileUpload(item, lastVersion);
                                break;
                            case Office365ChangeType.Delete:
                                await ExecuteRemoveFileUpload(lastVersion);
                                break;
                            case Office365ChangeType.Rename:
                                await ExecuteChangeFileNameUpload(item, lastVersion);
                                break;
                            case Office365ChangeType.Move:
                                await ExecuteChangeFileParentUpload(item, lastVersion, parent, task.Identifier, task.BackupPointIdentifier);
                                break;
                        }

                        return ((DriveItem)item, change, true, false, (Exception)null);
                    }
                    catch (Exception e)
                    {
                        // TryAppendFailureCount runs only when the exception is critical, because
                        // of short-circuiting. A critical exception counts only if that call
                        // returns true. The throttle reset date is discarded.
                        return ((DriveItem)item, change, (ExceptionUtility.IsCriticalException(e) && TryAppendFailureCount(item.Id)) || e.IsCriticalSocketException() || ExceptionUtility.IsAuthenticationException(e) || ExceptionUtility.IsThrottleException(e, out var resetDate), false, e);
                    }
                });
        }
        /// <summary>
        /// Synchronous counterpart for folders, with the same output shape.
        /// </summary>
        private Flow<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails), (DriveItem, Office365ChangeType, bool, bool, Exception), NotUsed> ExecuteDriveFolderAction(OfficeTaskDetails task, LockingList<ProtectedObjectDetails> workingContainers)
        {
            return Flow.FromFunction<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails), (DriveItem, Office365ChangeType, bool, bool, Exception)>(r =>
            {
                var (item, change, lastVersion, parent) = r;
                try
                {
                    switch (change)
                    {
                        case Office365ChangeType.Add:
                            // The details of the newly stored folder go into the shared
                            // workingContainers list, so whoever holds that list can see the
                            // folders created during this run.
                            workingContainers.Add(ExecuteAddFolder(item, parent, task.Identifier, task.BackupPointIdentifier));
                            break;
                        case Office365ChangeType.Modify:
                            ExecuteModifyFolder(item, lastVersion);
                            break;
                        case Office365ChangeType.Delete:
                            ExecuteRemoveFolder(lastVersion);
                            break;
                        case Office365ChangeType.Rename:
                            ExecuteChangeFolderName(item, lastVersion);
                            break;
                        case Office365ChangeType.Move:
                            ExecuteChangeFolderParent(item, lastVersion, parent, task.Identifier, task.BackupPointIdentifier);
                            break;
                    }

                    return (item, change, true, false, (Exception)null);
                }
                catch (Exception e)
                {
                    // Unlike the file stage, critical exceptions are not tested here and no
                    // failure count is kept.
                    return (item, change, e.IsCriticalSocketException() || ExceptionUtility.IsAuthenticationException(e) || ExceptionUtility.IsThrottleException(e, out var resetDate), false, e);
                }
            });
        }
        private bool IsDeleted(DriveItem item)
        {
            return item.Deleted != null;
        }
        private bool IsExists(ProtectedObjectDetails lastVersion)
        {
            return lastVersion != null;
        }

        /// <summary>
        /// Both lastVersion and parent must be non-null, because their members are read directly.
        /// </summary>
        private bool IsMoved(DriveItem item, ProtectedObjectDetails lastVersion, ProtectedObjectDetails parent)
        {
            return item.Id == lastVersion.ExternalSourceId && lastVersion.Parent.Guid != parent.Guid;
        }

        private bool IsRemoved(ProtectedObjectDetails item)
        {
            return item.Deleted;
        }

        /// <summary>
        /// Only the name is compared; parent is not used.
        /// </summary>
        private bool IsRenamed(DriveItem item, ProtectedObjectDetails lastVersion, ProtectedObjectDetails parent)
        {
            return item.Id == lastVersion.ExternalSourceId && item.Name != lastVersion.Name;
        }

        /// <summary>
        /// True only when identity, name, deleted state and parent all match. For files, the
        /// modification time must also match. Folders skip the time check.
        /// </summary>
        private bool IsSynchronized(DriveItem item, ProtectedObjectDetails lastVersion, ProtectedObjectDetails parent)
        {
            return item.Id == lastVersion.ExternalSourceId
                   && item.Name == lastVersion.Name
                   && item.Deleted == null != lastVersion.Deleted
                   && item.ParentReference.Id == parent.ExternalSourceId
                   && lastVersion.Parent.Guid == parent.Guid
                   && (item.Folder == null ? item.File != null && new DateTimeOffset(item.FileSystemInfo.LastModifiedDateTime.Value.UtcDateTime).ToUnixTimeMilliseconds() == lastVersion.LastVersion.LastWriteDate : true);
        }

        private Flow<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails), (DriveItem, Office365ChangeType, bool, bool, Exception), NotUsed> UploadFilesToBackup(OfficeTaskDetails task, User sourceAccount)
        {
            return Flow.FromGraph(GraphDsl.Create(b =>
            {
                // Both branches receive every element, and their filters are complementary. So
                // each tuple reaches exactly one handler, provided the flag reads the same both
                // times.
                var broadcast = b.Add(new Broadcast<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)>(2));
                var merge = b.Add(new Merge<(DriveItem, Office365ChangeType, bool, bool, Exception)>(2));

                b.From(broadcast)
                    .Via(Flow.Create<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)>()
                        .Where(_ => SaveFileToFileSystem))
                    .Via(ExecuteActionOnFileSystem(task))
                    .To(merge);

                b.From(broadcast)
                    .Via(Flow.Create<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)>()
                        .Where(_ => !SaveFileToFileSystem))
                    .Via(ExecuteDriveFileAction(task))
                    .To(merge);

                // The element type changes from input tuple to result tuple between broadcast.In
                // and merge.Out.
                return new FlowShape<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails), (DriveItem, Office365ChangeType, bool, bool, Exception)>(broadcast.In, merge.Out);
            }));
        }
    }
}

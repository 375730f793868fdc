/*
 * Builds the stream stage that backs up OneDrive files. Each incoming DriveItem is first tagged
 * with a change type and status records by the decorating flow. It is then routed one of two ways:
 * items with a known change type go to the upload flow, while Unknown items become a result with
 * status false and no exception. Both branches feed a single output.
 */
using System;
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Features
{
    public sealed partial class OneDriveBackupFeature : BackupFeatureBase<DriveItem, DriveItem>
    {
        private Flow<DriveItem, (DriveItem, Office365ChangeType, bool, bool, Exception), NotUsed> 
            SynchronizeDriveFile(OfficeTaskDetails task, LockingList<ProtectedObjectDetails> workingContainers, User sourceAccount)
        {
            return Flow.FromGraph(GraphDsl.Create(builder =>
            {
                // Single-port broadcast and merge only act as the graph's inlet and outlet, so the
                // shape can expose plain In and Out ports.
                var broadcast = builder.Add(new Broadcast<DriveItem>(1));
                var merge = builder.Add(new Merge<(DriveItem driveItem, Office365ChangeType changeType, bool folderBackupStatus, bool ignoreException, Exception exception)>(1));
                // Every element reaches both branches, and Broadcast waits for demand from both.
                // The two complementary filters make sure each item yields exactly one result.
                var broadcast2 = builder.Add(new Broadcast<(DriveItem driveItem, Office365ChangeType changeType, ProtectedObjectDetails itemBackupStatus, ProtectedObjectDetails folderBackupStatus)>(2));
                var merge2 = builder.Add(new Merge<(DriveItem driveItem, Office365ChangeType changeType, bool folderBackupStatus, bool ignoreException, Exception exception)>(2));
                var fLow = DecorateDriveFileWithAction(task, workingContainers);

                var changeTypeFilter = Flow.Create<(DriveItem driveItem, Office365ChangeType changeType, ProtectedObjectDetails itemBackupStatus, ProtectedObjectDetails folderBackupStatus)>()
                    .Where(current => current.changeType != Office365ChangeType.Unknown);

                // Skipped items are reported with status false and a null exception, so they are
                // not treated as failures.
                var objectToSkipFilter = Flow.Create<(DriveItem driveItem, Office365ChangeType changeType, ProtectedObjectDetails itemBackupStatus, ProtectedObjectDetails folderBackupStatus)>()
                    .Where(current => current.changeType == Office365ChangeType.Unknown)
                    .Select(current => (driveItem: current.driveItem, current.changeType, backupStatus: false, ignoreException: false, exception: (Exception)null));

                var backupFlow = UploadFilesToBackup(task, sourceAccount);

                builder.From(broadcast)
                    .Via(fLow)
                    .Via(broadcast2)
                    .Via(changeTypeFilter)
                    .Via(backupFlow)
                    .Via(merge2)
                    .To(merge);

                // Results from the two branches interleave, so output order may differ from input
                // order.
                builder.From(broadcast2)
                    .Via(objectToSkipFilter)
                    .To(merge2);

                return new FlowShape<DriveItem, (DriveItem driveItem, Office365ChangeType changeType, bool folderBackupStatus, bool ignoreException, Exception exception)>(broadcast.In, merge.Out);
            }));
        }
    }
}

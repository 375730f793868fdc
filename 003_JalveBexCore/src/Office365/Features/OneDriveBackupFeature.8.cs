/*
 * Builds the OneDrive folder synchronization stage. A graph flow tags each incoming drive item
 * with a change action, sends items with a known action through execution, and passes Unknown ones
 * straight to the output, then merges both branches. The source method fetches incremental changes
 * and publishes file and folder totals as diagnostics. It then emits the previously unprotected
 * items, minus any reported deleted, ahead of the fetched items. Both stages use the task and the
 * shared working-containers list.
 */
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.SelridorRestCommunication.DTO;
using Microsoft.Graph;
using MediatR;
using SelridorRestCommunication = JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.SelridorRestCommunication.Enum;

namespace JalveBex.Core.Office365.Features
{
    public sealed class OneDriveBackupFeature : BackupFeatureBase<DriveItem, DriveItem>
    {
        private readonly IDriveItemProvider _driveItemProvider;

        private Flow<DriveItem, (DriveItem driveItem, Office365ChangeType action, bool decorated, bool executed, Exception exception), NotUsed> SynchronizeDriveFolder(OfficeTaskDetails task, LockingList<ProtectedObjectDetails> workingContainers)
        {
            return Flow.FromGraph(GraphDsl.Create(builder =>
            {
                // A one-way broadcast and a one-way merge only give the graph its single inlet and
                // outlet.
                var broadcast = builder.Add(new Broadcast<DriveItem>(1));
                var merge = builder.Add(new Merge<(DriveItem, Office365ChangeType, bool, bool, Exception)>(1));
                // Every decorated tuple reaches both filters below; their conditions are
                // complementary, so each item passes exactly one branch.
                var router = builder.Add(new Broadcast<(DriveItem driveItem, Office365ChangeType action, ProtectedObjectDetails protectedObject, ProtectedObjectDetails existingProtectedObject)>(2));
                var merge2 = builder.Add(new Merge<(DriveItem, Office365ChangeType, bool, bool, Exception)>(2));

                var filterValidItems = Flow.Create<(DriveItem driveItem, Office365ChangeType action, ProtectedObjectDetails protectedObject, ProtectedObjectDetails existingProtectedObject)>
                                        ().Where(current => current.action != Office365ChangeType.Unknown);

                var filterInvalidItems = Flow.Create<(DriveItem driveItem, Office365ChangeType action, ProtectedObjectDetails protectedObject, ProtectedObjectDetails existingProtectedObject)>
                                        ().Where(current => current.action == Office365ChangeType.Unknown)
                                        .Select(current => (current.driveItem, current.action, false, false, (Exception)null));

                var decorate = DecorateDriveFolderWithAction(workingContainers, task);

                var execute = ExecuteDriveFolderAction(task, workingContainers);

                builder.From(broadcast)
                       .Via(decorate)
                       .Via(router)
                       .Via(filterValidItems)
                       .Via(execute)
                       .Via(merge2)
                       .To(merge);

                // The router's second output feeds the Unknown branch, which rejoins the executed
                // results in merge2.
                builder.From(router)
                       .Via(filterInvalidItems).To(merge2);

                // The flow's input is the broadcast inlet and its output is the outer merge
                // outlet.
                return new FlowShape<DriveItem, (DriveItem, Office365ChangeType, bool, bool, Exception)>(broadcast.In, merge.Out);
            }));
        }

        private async Task<Source<DriveItem, NotUsed>> GetSourceAsync(OfficeTaskDetails task, ICollection<DriveItem> unprotectedItems, string userId, string parentFolderId, SynchronizationToken synchronizationToken, CancellationToken cancellationToken)
        {
            var driveItems = await _driveItemProvider.GetIncrementalChangesListAsync(userId, parentFolderId, null, synchronizationToken, cancellationToken);

            // Sorting on the negated folder test puts folders first, because false orders before
            // true.
            var driveFolders = driveItems.OrderBy(o => !o.IsDriveFolder()).ToHashSet();

            // Size and count cover files only; folders are counted separately.
            var totalSizeInBytes = driveFolders.Where(x => x.IsDriveFile()).Sum(x => x.Size);
            var totalCount = driveFolders.Count(x => x.IsDriveFile());
            var totalFolderCount = driveFolders.Count(x => x.IsDriveFolder());

            Mediator.Publish(new DiagnosticData(task.Guid, task.FeatureId, null, null, totalCounter: new TotalCounter(totalSizeInBytes, totalCount, totalFolderCount), state: TaskStateType.RUNNING), cancellationToken);

            // Ids whose Deleted facet state is "deleted" are collected so those items are dropped
            // from the unprotected list.
            var deletedItemsId = driveFolders.Where(w => w.Deleted?.State == "deleted").Select(s => s.Id).ToHashSet();

            // Concat emits all remaining unprotected items before any fetched change.
            return Source.From(unprotectedItems.Where(w => !deletedItemsId.Contains(w.Id))).Concat(Source.From(driveFolders));
        }
    }
}

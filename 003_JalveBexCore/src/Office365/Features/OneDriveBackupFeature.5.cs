/*
 * Routes each drive item change through one of three branches by change type and merges the
 * results into a single stream of per-item outcomes. Every element is broadcast to all three
 * branches, but the filters are mutually exclusive and together cover every type, so each item
 * passes through exactly one branch. Deletes go through the delete flow, and unchanged items are
 * passed straight through as successful. Everything else is batched for metadata upload, then
 * saved, stored, confirmed in batches and renamed.
 */
using System;
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using Microsoft.Graph;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;

namespace JalveBex.Core.Office365.Features
{
    public sealed partial class OneDriveBackupFeature : BackupFeatureBase<DriveItem, DriveItem>
    {
        private Flow<(DriveItem item, Office365ChangeType type, ProtectedObjectDetails @object, ProtectedObjectDetails mailbox), (DriveItem item, Office365ChangeType type, bool success, bool isChecksumValid, Exception exception), NotUsed> ExecuteActionOnFileSystem(OfficeTaskDetails task)
        {
            return Flow.FromGraph(GraphDsl.Create(builder =>
            {
                // Broadcast only moves on when all three outputs demand, so a slow
                // created/modified branch also holds back deletes and unchanged items.
                var broadcast = builder.Add(new Broadcast<(DriveItem item, Office365ChangeType type, ProtectedObjectDetails @object, ProtectedObjectDetails mailbox)>(3)); // 0 - delete flow     1 - unchanged flow   2 - created/modified flow
                // Merge emits in arrival order, so output order can differ from input order across
                // branches.
                var merge = builder.Add(new Merge<(DriveItem item, Office365ChangeType type, bool success, bool isChecksumValid, Exception exception)>(3));

                var createFlow = Flow.Create<(DriveItem item, Office365ChangeType type, ProtectedObjectDetails @object, ProtectedObjectDetails mailbox)>();
                // Any type other than None or Delete, not just created and modified, takes the
                // long branch.
                var createFilter = createFlow.Where(w => w.type != Office365ChangeType.None && w.type != Office365ChangeType.Delete);
                var deleteFilter = createFlow.Where(w => w.type == Office365ChangeType.Delete);
                var noneFilter = createFlow.Where(w => w.type == Office365ChangeType.None);

                var deleteItemFlow = DeleteItemFlow(task);
                var metadataFlow = SendMetadataFiles(task.CancellationSource.Token);
                var saveFilesFlow = SaveFilesToFileSystem(task);
                var storageFlow = StorageFlow<DriveItem>();
                var confirmationStorageFlow = SendConfirmationSavedFiles<DriveItem>(task.CancellationSource.Token);

                // Unchanged items report success with no checksum check and no exception.
                var noneMap = noneFilter.Select(s => (item: s.item, type: s.type, success: true, isChecksumValid: false, exception: (Exception)null));
                var renameFlow = RenameFlow(task);

                // Batches hold up to 25 items or whatever arrives within 5 seconds. SelectMany
                // flattens the per-batch results back into single items for the save step.
                var metadataBatchFlow = createFlow
                        .GroupedWithin(25, TimeSpan.FromSeconds(5))
                        .Via(metadataFlow)
                        .SelectMany(x => x);

                // Confirmations are batched the same way as metadata and flattened again before
                // the rename.
                var confirmationBatchFlow = Flow.Create<(DriveItem, Office365ChangeType, ProtectedObjectDetails, bool, string, string, bool, string, bool, Exception)>()
                        .GroupedWithin(25, TimeSpan.FromSeconds(5))
                        .Via(confirmationStorageFlow)
                        .SelectMany(s => s);

                builder.From(broadcast.Out(0)) // delete flow
                        .Via(deleteFilter)
                        .Via(deleteItemFlow)
                        .To(merge.In(0));

                builder.From(broadcast.Out(1)) // unchanged flow
                        .Via(noneMap)
                        .To(merge.In(1));

                builder.From(broadcast.Out(2)) // created/modified flow
                        .Via(createFilter)
                        .Via(metadataBatchFlow)
                        .Via(saveFilesFlow)
                        .Via(storageFlow)
                        .Via(confirmationBatchFlow)
                        .Via(renameFlow)
                        .To(merge.In(2));

                // The composite exposes the broadcast inlet and the merge outlet, so callers see a
                // plain one-in, one-out flow.
                return new FlowShape<(DriveItem item, Office365ChangeType type, ProtectedObjectDetails @object, ProtectedObjectDetails mailbox), (DriveItem item, Office365ChangeType type, bool success, bool isChecksumValid, Exception exception)>(broadcast.In, merge.Out);
            }));
        }
    }
}

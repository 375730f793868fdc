/*
 * Routes each changed OneDrive item to one of three branches by its change type and merges every
 * branch's outcome back into one stream of result tuples. A broadcast sends each element to all
 * three branches, and their filters let it through only one: Delete, None, or any other change.
 * Other changes are moved, have their metadata sent in batches, are saved to the file system, then
 * confirmed in batches. Deletes go through the delete flow, and unchanged items are reported at
 * once. All the asynchronous stages share the task's cancellation token, and results leave in
 * arrival order rather than input order.
 */
#region

using System.Linq.Expressions;
using Akka;
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using Akka.Streams.Stage;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Services;
using JalveBex.Core.Tasks;
using Microsoft.Graph;

#endregion

#region

using GraphDriveItem = Microsoft.Graph.DriveItem;

#endregion

namespace JalveBex.Core.Office365.Features.OneDrive;

/// <summary>
///     Klasa obsługująca proces backupu dysku OneDrive
/// </summary>
public sealed partial class OneDriveBackupFeature : BackupFeatureAkkaBase<GraphDriveItem, GraphDriveItem>, IBackupTask
{
    /// <summary>
    ///     Etap do wysyłki plików na backup.
    /// </summary>
    /// <param name="task"></param>
    /// <returns></returns>
    private Flow<(ProtectedObjectDetails, DriveItem, Office365ChangeType, ProtectedObjectDetails), (ProtectedObjectDetails
        , DriveItem, Office365ChangeType, bool, bool, Exception), NotUsed> UploadFilesToBackup(ICloudTask task,
            User sourceAccount) =>
        Flow.FromGraph(GraphDsl.Create(b =>
        {
            // Despite the variable name, this is a Broadcast, which copies every element to all
            // three outputs; the filters downstream make sure each element survives in only one
            // branch. By default a Broadcast emits only when every output signals demand, so a
            // slow upload branch also holds back the delete and unchanged branches.
            UniformFanOutShape<(ProtectedObjectDetails ProtectedObject, DriveItem DriveItem,
                Office365ChangeType OperationType, ProtectedObjectDetails UploadMetadataProtectedObject), (
                ProtectedObjectDetails ProtectedObject, DriveItem DriveItem, Office365ChangeType OperationType,
                ProtectedObjectDetails UploadMetadataProtectedObject)> partition = b.Add(new Broadcast<(
                ProtectedObjectDetails ProtectedObject, DriveItem DriveItem, Office365ChangeType OperationType,
                ProtectedObjectDetails UploadMetadataProtectedObject)>(3));

            #region Merge shapes

            // The merge arity must match the three branches wired into it below. With default
            // settings it emits elements in the order they arrive from any branch and completes
            // only after all three inputs complete.
            UniformFanInShape<(ProtectedObjectDetails ProtectedObject, DriveItem DriveItem,
                    Office365ChangeType OperationType, bool FileExists, bool FileModified, Exception ex),
                (ProtectedObjectDetails ProtectedObject, DriveItem DriveItem, Office365ChangeType OperationType,
                    bool FileExists, bool FileModified, Exception ex)> merge = b.Add(new Merge<(ProtectedObjectDetails
                ProtectedObject, DriveItem DriveItem, Office365ChangeType OperationType, bool FileExists, bool
                FileModified, Exception ex)>(3));

            #endregion

            #region Flows

            // Keeps only items whose change type is neither None nor Delete, which are the ones
            // that need uploading. An item typed Delete is dropped here and handled by
            // filesToDelete, and one typed None goes to nonModified.
            Flow<(ProtectedObjectDetails ProtectedObject, DriveItem DriveItem,
                    Office365ChangeType OperationType, ProtectedObjectDetails UploadMetadataProtectedObject),
                (ProtectedObjectDetails ProtectedObject, DriveItem DriveItem, Office365ChangeType OperationType,
                    ProtectedObjectDetails UploadMetadataProtectedObject), NotUsed> deleted =
                Flow.Create<(ProtectedObjectDetails ProtectedObject, DriveItem DriveItem,
                    Office365ChangeType OperationType, ProtectedObjectDetails UploadMetadataProtectedObject)>()
                    .Where(w => w.OperationType is not (Office365ChangeType.None or Office365ChangeType.Delete));

            // Passes only Delete items; together with the other two filters, every change type
            // matches exactly one branch.
            Flow<(ProtectedObjectDetails ProtectedObject, DriveItem DriveItem, Office365ChangeType OperationType,
                    ProtectedObjectDetails UploadMetadataProtectedObject), (ProtectedObjectDetails ProtectedObject,
                    DriveItem DriveItem, Office365ChangeType OperationType, ProtectedObjectDetails
                    UploadMetadataProtectedObject), NotUsed> filesToDelete =
                Flow.Create<(ProtectedObjectDetails ProtectedObject, DriveItem DriveItem,
                        Office365ChangeType OperationType, ProtectedObjectDetails UploadMetadataProtectedObject)>()
                    .Where(w => w.OperationType == Office365ChangeType.Delete);

            // Unchanged items skip all I/O and become a result with FileExists true, FileModified
            // false and no exception. The upload metadata object is dropped because the merge
            // tuple has no slot for it.
            Flow<(ProtectedObjectDetails ProtectedObject, DriveItem DriveItem, Office365ChangeType OperationType,
                        ProtectedObjectDetails UploadMetadataProtectedObject),
                    (ProtectedObjectDetails ProtectedObject, DriveItem DriveItem, Office365ChangeType OperationType,
                        bool FileExists, bool FileModified, Exception ex), NotUsed>
                nonModified =
                    Flow.Create<(ProtectedObjectDetails ProtectedObject, DriveItem DriveItem,
                            Office365ChangeType OperationType, ProtectedObjectDetails UploadMetadataProtectedObject
                            )>()
                        .Where(w => w.OperationType == Office365ChangeType.None)
                        .Select(s => (s.ProtectedObject, s.DriveItem, s.OperationType, true, false,
                            default(Exception)));

            // DeleteItemFlow already emits the merge tuple shape, so its output connects straight
            // into the merge with no mapping.
            Flow<(ProtectedObjectDetails ProtectedObject, DriveItem DriveItem, Office365ChangeType OperationType,
                    ProtectedObjectDetails UploadMetadataProtectedObject), (ProtectedObjectDetails ProtectedObject,
                    DriveItem DriveItem, Office365ChangeType OperationType, bool FileExists, bool FileModified,
                    Exception ex), NotUsed> clearFiles = DeleteItemFlow(task.CancellationSource.Token);

            // The output of MoveFileFlow goes into a grouping stage typed on the four-field input
            // tuple, so moving keeps the element shape unchanged.
            var moveFiles = MoveFileFlow(task.CancellationSource.Token);

            // SendMetadataFiles works on batches made by GroupedWithin(100, 5 seconds), which
            // emits when 100 items have gathered or 5 seconds have passed, whichever comes first.
            // For example, 250 items arriving quickly form batches of 100, 100 and 50. SelectMany
            // then flattens each returned list back into single items before saving.
            Flow<IEnumerable<(ProtectedObjectDetails ProtectedObject, DriveItem DriveItem,
                    Office365ChangeType OperationType, ProtectedObjectDetails UploadMetadataProtectedObject)>,
                List<(ProtectedObjectDetails ProtectedObject, DriveItem DriveItem, Office365ChangeType OperationType,
                        ProtectedObjectDetails UploadMetadataProtectedObject,
                        FileMetadataResponse
                            FileMetadataResponse, bool UploadMetadata)
                    >,
                NotUsed> sendMetadataFiles = SendMetadataFiles(task.CancellationSource.Token);

            // Receives the flattened metadata results, including the metadata response and
            // UploadMetadata flag, and emits StageObject<GraphDriveItem> elements, which are
            // grouped again for confirmation.
            var saveFiles = SaveFilesToFileSystem(task, sourceAccount);

            // Confirmation is also batched at up to 100 items or 5 seconds. Its results carry the
            // upload metadata object, which the following Select drops to fit the merge shape.
            Flow<IEnumerable<StageObject<GraphDriveItem>>,
                List<(ProtectedObjectDetails ProtectedObject, DriveItem DriveItem, Office365ChangeType OperationType,
                    ProtectedObjectDetails UploadMetadataProtectedObject, bool FileExists, bool FileModified,
                    Exception Error)>,
                NotUsed> save =
                SendConfirmationSavedFiles<DriveItem>(task.CancellationSource.Token);

            #endregion

            #region building the graph

            // Flow logic

            // Fork logic
            // ProtectedObject
            // DriveItem
            // OperationType
            // UploadMetadataProtectedObject
            b.From(partition.Out(0))
                .Via(deleted)
                .Via(moveFiles)
                .Via(Flow.Create<(ProtectedObjectDetails ProtectedObject, DriveItem DriveItem,
                        Office365ChangeType OperationType, ProtectedObjectDetails UploadMetadataProtectedObject)>()
                    .GroupedWithin(100, TimeSpan.FromSeconds(5))
                    .Via(sendMetadataFiles)
                    .SelectMany(x => x))
                .Via(saveFiles)
                .Via(Flow.Create<StageObject<GraphDriveItem>>().GroupedWithin(100, TimeSpan.FromSeconds(5))
                    .Via(save)
                    .SelectMany(x => x)
                    .Select(s => (s.ProtectedObject, s.DriveItem, s.OperationType, s.FileExists, s.FileModified,
                        s.Error)))
                .To(merge);

            //Merge
            //ProtectedObject
            //DriveItem
            //OperationType
            //FileExists
            //FileModified
            //Exception
            b.From(partition.Out(1)).Via(filesToDelete).Via(clearFiles).To(merge);
            // Every broadcast outlet and merge inlet must be connected, or the graph fails
            // validation when it is materialized. Exposing only the broadcast inlet and merge
            // outlet makes the whole graph usable as a single one-in, one-out flow.
            b.From(partition.Out(2)).Via(nonModified).To(merge);

            #endregion

            // The allowed shape for collections in pipeline is One to One.
            return new FlowShape<(ProtectedObjectDetails ProtectedObject, DriveItem DriveItem,
                    Office365ChangeType OperationType, ProtectedObjectDetails
                    UploadMetadataProtectedObject),
                (ProtectedObjectDetails ProtectedObject, DriveItem DriveItem, Office365ChangeType OperationType, bool
                    FileExists, bool FileModified, Exception ex)
            >(partition.In, merge.Out);
        }));
}

/*
 * Routes each calendar event record into one of three Akka.NET stream branches and merges their
 * results into a single output. Records whose fourth element is true and sixth is false are either
 * uploaded (non-Delete changes) or deleted (Delete changes); every other record passes straight
 * through with a null exception. Upload batches records, sends metadata, saves files, then batches
 * again to confirm the saves. The merge emits from whichever branch is ready, so output order can
 * differ from input order.
 */
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Streams;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Linq;
using Akka;
using Akka.Streams;

namespace JalveBex.Core.Office365.Features.Exchange
{
    public sealed partial class ExchangeCalendarsBackupFeature : BackupFeatureAkkaBase<Microsoft.Graph.Calendar, Event>, IBackupTask
    {
        /// <summary>
        /// The task's cancellation token is passed to the metadata, delete and confirmation stages,
        /// and masterEvents goes to the metadata stage.
        /// </summary>
        private Flow<
            (ProtectedObjectDetails, Event, Office365ChangeType, bool, string, bool),
            (ProtectedObjectDetails, Event,
                Office365ChangeType,
                bool, bool,
                Exception),
            NotUsed> UploadFilesToBackup(ICloudTask task, User sourceAccount,
                ConcurrentDictionary<string, Event> masterEvents)
        {

            return Flow.FromGraph(
                GraphDsl.Create(
                    builder =>
                    {
                        // Every element goes to all three outputs, but the three filters below
                        // partition on the same flags, so each element survives in exactly one
                        // branch.
                        var bcast = builder.Add(new Broadcast<(ProtectedObjectDetails, Event, Office365ChangeType, bool, string,
                            bool)>(3));
                        var merge = builder.Add(new Merge<(ProtectedObjectDetails, Event, Office365ChangeType, bool, bool, Exception
                            )>(3));
                        // Identity flow used only as a base; each Where and Select on it builds a
                        // separate flow.
                        var flowUnSupportedItems = Flow.Create<(ProtectedObjectDetails, Event, Office365ChangeType, bool
                            , string, bool)>();

                        // Keeps non-Delete changes with the fourth element true and the sixth
                        // false; these are the records that get uploaded.
                        var flowDeleteItems = flowUnSupportedItems.Where(w =>
                            w.Item3 != Office365ChangeType.Delete && w.Item4 && !w.Item6);


                        var flowFilesToDelete = flowUnSupportedItems.Where(w =>
                            w.Item3 == Office365ChangeType.Delete && w.Item4 && !w.Item6);


                        // Complement of the two filters above, so a Delete whose sixth element is
                        // true lands here rather than in the delete branch.
                        var flowIgnoreItems = flowUnSupportedItems.Where(w => !w.Item4 || w.Item6);


                        var flowDeleteFilesAkka = DeleteItemFlow(task.CancellationSource.Token);

                        var flowSendMetadataFiles = SendMetadataFiles(masterEvents, task.CancellationSource.Token);


                        var flowSaveFilesToFileSystem = SaveFilesToFileSystem(task, sourceAccount);

                        var flowFilesToConfirmSaved = SendConfirmationSavedFiles<Event>(task.CancellationSource.Token);


                        // Groups up to 100 records, or whatever arrives within 5 seconds, before
                        // stripping properties and sending metadata, then flattens, saves,
                        // regroups the same way for confirmation, and reshapes the stage result
                        // into the output tuple.
                        builder.From(bcast)
                            .Via(flowDeleteItems)
                            .Via(flowUnSupportedItems.Select(s =>
                                    (s.Item1, s.Item2, s.Item3, s.Item5))
                                .GroupedWithin(100, TimeSpan.FromSeconds(5))
                                .Via(IgnorePropertiesStream.IgnoreWithGuid<Event>())
                                .Via(flowSendMetadataFiles)
                                .SelectMany(a => a))
                            .Via(flowSaveFilesToFileSystem)
                            .Via(Flow.Create<StageObject<Event>>()
                                .GroupedWithin(100, TimeSpan.FromSeconds(5))
                                .Via(flowFilesToConfirmSaved)
                                .SelectMany(a => a)
                                .Select(s => (s.Item1, s.Item2, s.Item3, s.Item5, s.Item6, s.Item7)))
                            .To(merge);


                        // Keeps the string fifth element and drops both flags before deletion.
                        builder.From(bcast)
                            .Via(flowFilesToDelete)
                            .Via(flowUnSupportedItems.Select(s =>
                                    (s.Item1, s.Item2, s.Item3, s.Item5)))
                            .Via(flowDeleteFilesAkka)
                            .To(merge);


                        // Passed-through records keep both flags and get a null exception.
                        builder.From(bcast)
                            .Via(flowIgnoreItems)
                            .Via(flowUnSupportedItems.Select(s =>
                                (s.Item1, s.Item2, s.Item3, s.Item4, s.Item6, (Exception)null)))
                            .To(merge);

                        // The broadcast inlet and merge outlet become the flow's ports.
                        return new FlowShape<
                            (ProtectedObjectDetails, Event, Office365ChangeType, bool, string, bool),
                            (ProtectedObjectDetails, Event,
                                Office365ChangeType,
                                bool, bool,
                                Exception)>(bcast.In, merge.Out);
                    }));
        }
    }
}

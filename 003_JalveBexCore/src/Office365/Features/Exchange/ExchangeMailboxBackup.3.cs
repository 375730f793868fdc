/*
 * Backs up Exchange messages through an Akka.Streams pipeline. Each message tuple has its
 * attachment information looked up, its metadata saved in batches, its file saved, passes through
 * the shared storage flow and is confirmed in batches. It ends as a tuple of message, change type,
 * two flags and exception. UploadFilesToBackup wires these stages in order. SendMetadataFiles is
 * its batched metadata stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Chunks;
using JalveBex.Core.Office365.Commands.Storage;
using JalveBex.Core.Office365.Commands.Storage.DownloadPreviousProtectedObjectFilesByPage;
using JalveBex.Core.Office365.Commands.Storage.SaveBackedupProtectedObject;
using JalveBex.Core.Office365.Config;
using JalveBex.Core.Office365.Dto;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.OneDrive;
using JalveBex.Core.Office365.Interfaces;
using JalveBex.Core.Office365.TaskDetails;
using JalveBex.Core.Office365.Utils;
using JalveBex.Core.Office365.Exceptions;
using MediatR;
using Microsoft.Graph;
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using Serilog;
using Polly;
using System.Collections.Concurrent;
using JalveBex.Core.Office365.Extensions;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Features.Azure;
using Polly.Wrap;


namespace JalveBex.Core.Office365.Features.Exchange
{
    internal partial class ExchangeMailboxBackup : BackupFeatureAkkaBase<MailFolder, Message>
    {
        /// <summary>
        /// The task's cancellation token is passed to the metadata and confirmation stages. Both
        /// batching stages group up to 25 items, or whatever arrives within five seconds, whichever
        /// comes first.
        /// </summary>
        private Flow<(Message, Office365ChangeType, string), (Message, Office365ChangeType, bool, bool, Exception), NotUsed> UploadFilesToBackup(IOffice365TaskDetails task, 
            ProtectedObjectDetails container, User sourceAccount) 
        {
            var flow = Flow.FromGraph(GraphDsl.Create(builder =>
            {
                // The one-way Broadcast and one-way Merge serve only as the graph's entry and exit
                // ports; everything between them is one linear chain.
                var input = builder.Add(new Broadcast<(Message, Office365ChangeType, string)>(1));
                var output = builder.Add(new Merge<(Message, Office365ChangeType, bool, bool, Exception)>(1));

                var metaFlow = GetAttachmentsInformation(sourceAccount.Id);
                var saveMetadata = SendMetadataFiles(container, task.CancellationSource.Token);
                var saveFile = SaveFilesToFileSystem(task, sourceAccount);

                var storageFlow = StorageFlow<Message>();

                var confirmationFlow = SendConfirmationSavedFiles<Message>(task.CancellationSource.Token);

                // The null added before storageFlow fills the ProtectedObjectDetails slot that its
                // input tuple expects. The final Select keeps only fields 1, 2, 4, 5 and 6 of each
                // confirmation result.
                builder.From(input)
                    .Via(metaFlow)
                    .Via(Flow.Create<(Message, Office365ChangeType, string, List<Attachment>, bool, Exception)>()
                        .GroupedWithin(25, TimeSpan.FromSeconds(5))
                        .Via(saveMetadata)
                        .SelectMany(item => item))
                    .Via(saveFile)
                    .Via(Flow.Create<(Message, Office365ChangeType, bool, string, string, string, bool, Exception)>()
                        .Select(s => (s.Item1, s.Item2, (ProtectedObjectDetails)null, s.Item3, s.Item4, s.Item5, s.Item6, s.Item7, s.Item8)))
                    .Via(storageFlow)
                    .Via(Flow.Create<(Message, Office365ChangeType, ProtectedObjectDetails, bool, string, string, bool, string, bool, Exception)>()
                        .GroupedWithin(25, TimeSpan.FromSeconds(5))
                        .Via(confirmationFlow)
                        .SelectMany(item => item)
                        .Select(s => (s.Item1, s.Item2, s.Item4, s.Item5, s.Item6)))
                    .To(output);

                return new FlowShape<(Message, Office365ChangeType, string), (Message, Office365ChangeType, bool, bool, Exception)>(input.In, output.Out);
            }));

            return flow;
        }

        private Flow<IEnumerable<(Message, Office365ChangeType, string, List<Attachment>, bool, Exception)>, List<(Message, Office365ChangeType, string, FileMetadataResponse, bool, Exception)>, NotUsed> SendMetadataFiles(ProtectedObjectDetails container,
           CancellationToken cancellationToken)
        {
            // SelectAsync with parallelism 1 handles one batch at a time and emits results in
            // batch order; each save inside the lambda blocks until it completes.
            var flow = Flow.Create<IEnumerable<(Message, Office365ChangeType, string, List<Attachment>, bool, Exception)>>()
                .SelectAsync(1, async (metadataSeq) =>
                {
                    var formattedData = metadataSeq.Select(item =>
                    {
                        var filter = new FilterHelper();
                        var changeType = filter.GetChangeType(item.Item2);
                        var originalDirectory = String.Empty;

                        // Only deleted items carry their original directory, taken from the
                        // tuple's third field; for other change types it stays empty.
                        if (item.Item2 == Office365ChangeType.Deleted)
                        {
                            originalDirectory = item.Item3;
                        }

                        var data = new FileMetadataRequest
                        {
                            Content_type = item.Item1.GetType().Name,
                            Metadata = item.Item1,
                            Filepath = _configuration.ExchangeBackupFolder,
                            Original_directory = originalDirectory,
                            Target_date = container.TargetDate,
                            Date_change_type = changeType,
                            IsFolder = true
                        };

                        return new
                        {
                            P = item,
                            D = data,
                            HasAttachments = item.Item4.Count > 0
                        };
                    }).ToArray();

                    // Every item gets a plain metadata save, one request per call. This includes
                    // items with attachments, whose plain response is not used later.
                    var saveMetadata = formattedData.Select(item =>
                        _storageCommand.SaveMetadataFile(new[] { item.D }, cancellationToken).GetAwaiter().GetResult()).ToList();

                    // Items with attachments also get a second save with the trailing flag set to
                    // true. This list holds only those items, in their original order.
                    var saveMetadataZip = formattedData.Where(item => item.HasAttachments).Select(item =>
                        _storageCommand.SaveMetadataFile(new[] { item.D }, cancellationToken, null, true).GetAwaiter().GetResult()).ToList();

                    var zipIndex = 0;

                    // zipIndex advances through the zip list in step with the attachment items,
                    // because the filter above kept metadataSeq's order. For a batch of A without
                    // attachments, then B and C with attachments, A takes saveMetadata[0], B takes
                    // saveMetadataZip[0] and C takes saveMetadataZip[1]. The fifth and sixth
                    // fields pass through unchanged.
                    return metadataSeq.Select((item, index) =>
                    {
                        if (item.Item4.Count > 0) return (item.Item1, item.Item2, item.Item3, saveMetadataZip.ElementAt(zipIndex++).Response.Result, item.Item5, item.Item6);

                        return (item.Item1, item.Item2, item.Item3, saveMetadata.ElementAt(index).Response.Result, item.Item5, item.Item6);
                    }).ToList();
                });

            return flow;
        }
    }
}

/*
 * Builds the Akka.Streams pipeline that backs up mailbox messages as files. Each incoming message,
 * with its change type and container id, has its attachment details fetched. Items are then
 * batched to register file metadata with the cloud backup client. Next the files are saved and
 * passed to storage, and a second batching step confirms the saved files. Each message comes out
 * with its change type, a sent flag, a success flag and any exception. `SendMetadataFiles`
 * registers a batch by hashing each saved file and pairing it with the server's metadata record
 * that has the same MD5.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.Models;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using MimeKit;
using Serilog;
using Attachment = Microsoft.Graph.Attachment;

namespace JalveBex.Core.Office365.Features
{
    internal partial class ExchangeMailboxBackup : BackupFeatureBase<MailFolder, Message>
    {
        private Flow<(Message object365, Office365ChangeType changeType, string itemContainerId),
                (Message graphMessage, Office365ChangeType changeType, bool sent, bool success, Exception exception),
                NotUsed>
            ExecuteActionOnFileSystem(OfficeTaskDetails task, ProtectedObjectDetails container, User sourceAccount,
                CancellationToken cancellationToken) =>
            Flow.FromGraph(GraphDsl.Create(builder =>
            {
                // A one-output broadcast and a one-input merge only act as the graph's entry and
                // exit points, so the linear chain below can be exposed as a single flow.
                var broadcast = builder.Add(new Broadcast<(Message, Office365ChangeType, string)>(1));
                var merge =
                    builder.Add(new Merge<(Message, Office365ChangeType, bool sent, bool success, Exception exception)
                    >(1));
                
                var getAttachmentFromServer = GetAttachmentsInformation(sourceAccount.Id);
                var sendMetadataFilesToStartUpload = SendMetadataFiles(container, cancellationToken);
                var uploadFiles = SaveFilesToFileSystem(task, sourceAccount);
                var uploadToStorage =
                    StorageFlow<Message>();
                var sendConfirmationSavedFiles =
                    SendConfirmationSavedFiles<Message>(cancellationToken);
                // `GroupedWithin(25, 5s)` emits a batch once 25 items arrive or 5 seconds pass,
                // whichever is first. `SelectMany` then flattens the batch back into single items,
                // so later stages still see one message at a time.
                builder.From(broadcast)
                    .Via(getAttachmentFromServer)
                    .Via(Flow.Create<(Message, Office365ChangeType, string, List<Attachment>, bool, Exception)>()
                        .GroupedWithin(25, TimeSpan.FromSeconds(5))
                        .Via(sendMetadataFilesToStartUpload)
                        .SelectMany(a => a))
                    .Via(uploadFiles)
                    .Via(Flow.Create<(Message object365, Office365ChangeType changeType, bool fileSaved,
                            string outputFileOrLocalFolder, string outputFileName, bool success, Exception exception)>()
                        .Select(file => 
                            (graphMessage: file.object365,
                            file.changeType,            
                            onClientContainer: (ProtectedObjectDetails)null,
                            file.fileSaved,
                            file.outputFileOrLocalFolder,
                            file.outputFileName,
                            file.success,
                            file.exception)))
                    .Via(uploadToStorage)
                    .Via(Flow.Create<(Message, Office365ChangeType, ProtectedObjectDetails, bool, string, string,
                            bool, string, bool, Exception)>()
                        .GroupedWithin(25, TimeSpan.FromSeconds(5))
                        .Via(sendConfirmationSavedFiles)
                        .SelectMany(a => a)
                        .Select(file => 
                            (graphMessage: file.Item1,
                                changeType: file.Item2,            
                                sent: file.Item4,
                                success: file.Item5,
                                exception: file.Item6)))
                    .To(merge);

                // The flow's inlet is the broadcast input and its outlet is the merge output. Any
                // stage that fails or filters items between them changes what reaches the caller.
                return new FlowShape<
                    (Message, Office365ChangeType, string),
                    (Message, Office365ChangeType, bool, bool, Exception)>
                    (broadcast.In, merge.Out);
            }));

        /// <summary>
        /// `SelectAsync(1)` handles one batch at a time, so server calls never overlap and batch
        /// order is kept.
        /// </summary>
        private Flow<IEnumerable<(Message graphMessage, Office365ChangeType changeType, string filePath,
                List<Attachment> attachmentsInformation, bool onTemporalDirectory, Exception exception
            )>,
            List<(Message graphMessage, Office365ChangeType changeType, string filePath,
                FileMetadataResponse startUploadResponse, bool onTemporalDirectory, Exception exception)>, NotUsed>
            SendMetadataFiles(ProtectedObjectDetails container, CancellationToken cancellationToken) =>
            Flow.Create<IEnumerable<(Message graphMessage, Office365ChangeType changeType, string filePath,
                List<Attachment> attachmentsInformation, bool onTemporalDirectory, Exception exception)>>()
                .SelectAsync(1, async uploadMessages =>
                {
                    // This projection is deferred, so the `FileInfo` reads and MD5 hashing run
                    // again each time the sequence is enumerated. That happens once inside
                    // `FindFilesMetadata` and again below.
                    var startUploadRequests = uploadMessages
                        .Select(upload =>
                        {
                            // The message subject is used as the file name, with a fixed ".eml"
                            // extension, the "office365Messages" category and the path
                            // "{OnCloudId}/v3". For example, an `OnCloudId` of "abc" gives the
                            // path "abc/v3".
                            return new FileMetadataRequest(
                                upload.graphMessage.Subject,
                                new FileInfo(upload.filePath).GetMD5Hash(),
                                $".eml",
                                "office365Messages",
                                $"{container.OnCloudId}/v3",
                                new FileInfo(upload.filePath).Length
                            );
                        });

                    // The first item's runtime type name is sent as the lookup kind. `First()`
                    // would throw on an empty batch, but `GroupedWithin` does not emit empty
                    // groups.
                    var found = await _selridorCloudBackupClient.Files.FindFilesMetadata(
                        uploadMessages.First().graphMessage.GetType().Name,
                        startUploadRequests, cancellationToken);

                    // Results are matched to their input by position through `ElementAt`, and to
                    // the server record by MD5 checksum. If no record has a matching checksum,
                    // `First` throws and the batch fails. Messages with identical content share
                    // the first matching record.
                    return startUploadRequests
                        .Select((startUploadRequest, idx) => (
                            uploadMessages.ElementAt(idx).graphMessage,
                            uploadMessages.ElementAt(idx).changeType,
                            uploadMessages.ElementAt(idx).filePath,
                            found.First(a => a.MD5Checksum.Equals(startUploadRequest.MD5Checksum)),
                            uploadMessages.ElementAt(idx).onTemporalDirectory, uploadMessages.ElementAt(idx).exception))
                        .ToList();
                });
    }
}

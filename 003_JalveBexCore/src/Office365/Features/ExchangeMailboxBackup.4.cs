/*
 * Routes mail messages, each tagged with a change type, through Akka.Streams graphs. Deletions go
 * to removal and additions go to backup. The backup target is either the file system or
 * BackupItems, chosen for each element by SaveFileToFileSystem. ExecuteActionOnItem builds the
 * outer split and uses UploadFilesToBackup for the addition branch. Both graphs broadcast every
 * element to two filtered branches and merge the result tuples, each carrying the message, its
 * change type, two flags and an exception, back into one stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using Flow = Akka.Streams.Dsl.Flow;
using Microsoft.Graph;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using Serilog;
using TaskContinuationOptions = System.Threading.Tasks.TaskContinuationOptions;
using User = Microsoft.Graph.User;
using Akka;
using Akka.Streams.Actors;
using JalveBex.Core.Logging;
using JalveBex.Core.Office365.Graph;
using JalveBex.Core.Office365.Interfaces;
using JalveBex.Core.Retention;
using JalveBex.Core.Utils;
using Blob = JalveBex.Core.SelridorRestCommunication.DTO.Blob;
using ByteUtils = JalveBex.Core.Utils.ByteUtils;
using MimeMessage = MimeKit.MimeMessage;
using ProtectedObjectDetails = JalveBex.Core.SelridorRestCommunication.DTO.ProtectedObjectDetails;

namespace JalveBex.Core.Office365.Features
{
    internal partial class ExchangeMailboxBackup : BackupFeatureBase<MailFolder, Message>
    {

        /// <summary>
        /// Each incoming tuple is copied to both branches, and the two Where filters let at most
        /// one branch pass it on. A change type other than Delete or Add passes neither filter and
        /// yields no output.
        /// </summary>
        private Flow<(Message, Office365ChangeType, string), (Message, Office365ChangeType, bool, bool, Exception), NotUsed> ExecuteActionOnItem(OfficeTaskDetails task,
            ProtectedObjectDetails container, User sourceAccount)
        {
            return Flow.FromGraph(GraphDsl.Create(builder =>
            {
                var broadcast = builder.Add(new Broadcast<(Message, Office365ChangeType, string)>(2));
                var merge = builder.Add(new Merge<(Message, Office365ChangeType, bool, bool, Exception)>(2));
                // This pass-through flow is only the base for the two filters. Flow values are
                // blueprints, so each filter built from it becomes its own stage.
                var sourceData = Flow.Create<(Message, Office365ChangeType, string)>();
                var deleteOnly = sourceData.Where(current => current.Item2 == Office365ChangeType.Delete);
                var nonDelete = sourceData.Where(current => current.Item2 == Office365ChangeType.Add);
                var removeItems = RemoveItems(task, container, sourceAccount);
                
                var uploadToBackup = UploadFilesToBackup(task, container, sourceAccount);

                builder.From(broadcast.Out(0)).Via(deleteOnly).Via(removeItems).To(merge.In(0));
                builder.From(broadcast.Out(1)).Via(nonDelete).Via(uploadToBackup).To(merge.In(1));
                // The shape exposes the broadcast inlet and the merge outlet, so results leave in
                // the order the branches finish, not in input order.
                return new FlowShape<(Message, Office365ChangeType, string), (Message, Office365ChangeType, bool, bool, Exception)>(broadcast.In, merge.Out);
            }));
        }

        private Flow<(Message, Office365ChangeType, string), (Message, Office365ChangeType, bool, bool, Exception), NotUsed>
            UploadFilesToBackup(OfficeTaskDetails task,
                ProtectedObjectDetails container, User sourceAccount)
        {
            return Flow.FromGraph(GraphDsl.Create(builder =>
            {
                var broadcast = builder.Add(new Broadcast<(Message, Office365ChangeType, string)>(2));
                var merge = builder.Add(new Merge<(Message, Office365ChangeType, bool, bool, Exception)>(2));
                // SaveFileToFileSystem is read inside the lambda for each element, so routing
                // follows its value when that element arrives. The filters are complementary, so
                // each element reaches exactly one destination.
                var fileSystemBackup = builder.From(broadcast.Out(0)).Via(Flow.Create<(Message, Office365ChangeType, string)>()
                        .Where(_ => SaveFileToFileSystem))
                    .Via(ExecuteActionOnFileSystem(task, container,
                        sourceAccount, task.CancellationSource.Token));
                var selridorBackup = builder.From(broadcast.Out(1)).Via(Flow.Create<(Message, Office365ChangeType, string)>()
                        .Where(_ => !SaveFileToFileSystem))
                    .Via(BackupItems(task, container,
                        sourceAccount));
                // Both branch ends must be wired into the merge before the shape is returned, or
                // the graph would have unconnected ports.
                fileSystemBackup.To(merge.In(0));
                selridorBackup.To(merge.In(1));
                return new FlowShape<(Message, Office365ChangeType, string), (Message, Office365ChangeType, bool, bool, Exception)>(broadcast.In, merge.Out);

            }));
        }
    }
}

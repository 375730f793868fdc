/*
 * Builds two Akka.Streams stages of the mailbox backup pipeline. The first tags each message with
 * a change type and the Guid of its last matching protected object. The second sends each tagged
 * message to either the remove branch or the upload branch. Failures that should not interrupt the
 * task are recorded per item, and the item continues with an Unknown change type, which neither
 * branch accepts.
 */
using Serilog;
using Akka;
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using System.Text.Json;

namespace JalveBex.Core.Office365.Features.Exchange
{
    internal partial class ExchangeMailboxBackupFeature : BackupFeatureAkkaBase<MailFolder, MessageItem>, IBackupTask
    {
        private Flow<(ProtectedObjectDetails Details,MessageItem Item), (ProtectedObjectDetails Details, MessageItem Item, Office365ChangeType ChangeType, string ProtectedItemReferenceId), NotUsed> DecorateMessageFlow(ICloudTask task)
        {
            // Parallelism 1 runs each item's lookup to completion before the next begins, so
            // output keeps input order.
            return Flow.Create<(ProtectedObjectDetails Details, MessageItem Item)>()
                       .SelectAsync(1, async current =>
                       {
                           try
                           {
                               Logger.Verbose("Start decorate message {Message}", current.Item.Id);

                               // Deleted messages become Delete and all others become Add; Unknown
                               // is produced only by the catch block below.
                               var action = current.Item.IsDeleted ? Office365ChangeType.Delete : Office365ChangeType.Add;

                               // Looks up protected objects by the message Id and keeps the last
                               // match's Guid, so the reference is null when nothing matches.
                               var referenceId = (await _cloudRestService
                                                    .GetProtectedObjectsByExternalIdAsync(current.Item.Id, task.CancellationSource.Token))
                                                    .LastOrDefault()?.Guid;

                               Logger.Verbose("Finish Decorate message {Message} - {Action}", current.Item.Id, action);
                               return (current.Details, current.Item, action, referenceId);
                           }
                           catch (Exception ex)
                           {
                               // Interrupting exceptions are rethrown and fail the stream; every
                               // other error is logged and recorded against the item Id.
                               if (TaskStateHandler.ShouldInterruptTask(ex))
                                   throw;

                               _ = Logger.ErrorWithSource(ex, "has thrown an exception");
                               ErrorHandler.SetError(current.Item.Id, ex);
                               // The item still flows on, but with Unknown it passes neither
                               // filter in ExecuteActionOnItem and is dropped there.
                               return (current.Details, current.Item, Office365ChangeType.Unknown, null);
                           }
                       });
        }

        private Flow<(ProtectedObjectDetails Details, MessageItem Item, Office365ChangeType ChangeType, string ProtectedItemReferenceId), (ProtectedObjectDetails Details, MessageItem Item, Office365ChangeType ChangeType, bool Success, bool Uploaded, Exception exception), NotUsed> ExecuteActionOnItem(ICloudTask task, User sourceAccount)
        {
            return Flow.FromGraph(GraphDsl.Create(builder =>
            {
                // Each element goes to both branches, and the broadcast waits until both can
                // accept it. With eagerCancel false, one branch cancelling does not stop the
                // other.
                var initBcast = builder.Add(new Broadcast<(ProtectedObjectDetails Details, MessageItem Item, Office365ChangeType ChangeType, string ProtectedItemReferenceId)>(2, false));
                // With eagerComplete false, the merge completes only after both branches have
                // completed.
                var mergeErrors = builder.Add(new Merge<(ProtectedObjectDetails Details, MessageItem Item, Office365ChangeType ChangeType, bool Success, bool Uploaded, Exception exception)>(2, false));

                // This filter and the one below are disjoint, so a message reaches at most one
                // action.
                var filterDelete = Flow.Create<(ProtectedObjectDetails Details, MessageItem Item, Office365ChangeType ChangeType, string ProtectedItemReferenceId)>()
                                       .Where(current => current.ChangeType == Office365ChangeType.Delete);

                var filterUpload = Flow.Create<(ProtectedObjectDetails Details, MessageItem Item, Office365ChangeType ChangeType, string ProtectedItemReferenceId)>()
                                       .Where(current => current.ChangeType == Office365ChangeType.Add);

                var removeItems = RemoveItems(task);

                var uploadToBackup = UploadFilesToBackup(task, sourceAccount);

                _ = builder.From(initBcast)
                             .Via(filterDelete)
                             .Via(removeItems)
                             .To(mergeErrors);

                _ = builder.From(initBcast)
                             .Via(filterUpload)
                             .Via(uploadToBackup)
                             .To(mergeErrors);

                // The broadcast input and merged output are exposed as one flow; results from the
                // two branches may interleave in any order.
                return new FlowShape<(ProtectedObjectDetails Details, MessageItem Item, Office365ChangeType ChangeType, string ProtectedItemReferenceId), (ProtectedObjectDetails Details, MessageItem Item, Office365ChangeType ChangeType, bool Success, bool Uploaded, Exception exception)>(initBcast.In, mergeErrors.Out);
            }));
        }
    }
}

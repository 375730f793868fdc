/*
 * Applies mail-folder changes to backup containers and builds a stream stage that removes
 * messages. ExecuteActionOnFileSystem maps each folder change type to a container create,
 * move/rename, update or remove call. It records containers it creates in the shared
 * targetContainers dictionary and returns a success flag instead of throwing, except on
 * cancellation. ProcessItemChangesInGraph batches incoming messages and passes them to
 * MoveChangesToTempFolderAsync. It then splits the results by whether a target container Guid is
 * present and merges both branches back as Delete results.
 */
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.AkkaStreamCommunication.Messages;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.ExchangePowerShell;
using Microsoft.Graph;
using Microsoft.Online.SharePoint.TenantAdministration;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features
{
    internal partial class ExchangeMailboxBackup : BackupFeatureBase<MailFolder, Message>
    {
        protected override async Task<(MailFolder, Office365ChangeType, bool)> ExecuteActionOnFileSystem((MailFolder item, Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> change) current, OfficeTaskDetails task, ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers)
        {
            try
            {
                var success = false;
                switch (current.change.ChangeType)
                {
                    case Office365ChangeType.Add:
                        // The new container sits under the change's parent container, stamped with
                        // the current UTC time in Unix milliseconds and tied to the folder's Graph
                        // id.
                        var container = CreateContainer(task, current.change.Container, current.item.DisplayName, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), current.item.Id);
                        // A null Guid gives false, and so does a Guid already in the dictionary,
                        // because TryAdd refuses duplicate keys.
                        success = container?.Guid != null && targetContainers.TryAdd(container?.Guid, container);
                        break;

                    case Office365ChangeType.None:
                        //Nothing to do
                        success = true;
                        break;

                    case Office365ChangeType.Rename:
                        success = MoveOrRenameContainer(task, targetContainers, current.change.Item.Guid, newName: current.item.DisplayName);
                        break;

                    case Office365ChangeType.Move:
                        success = MoveOrRenameContainer(task, targetContainers, current.change.Item.Guid, current.change.Container);
                        break;

                    // The switch matches exact flag values, so only the combinations listed here
                    // are handled; any other combination reaches default and throws.
                    case Office365ChangeType.Move | Office365ChangeType.Rename:
                        success = MoveOrRenameContainer(task, targetContainers, current.change.Item.Guid, current.change.Container, current.item.DisplayName);
                        break;

                    case Office365ChangeType.Update:
                    case Office365ChangeType.Undelete:
                    // Update, Undelete and both together take the same path through
                    // UpdateContainer.
                    case Office365ChangeType.Update | Office365ChangeType.Undelete:
                        success = UpdateContainer(task, targetContainers, current.change.Item.Guid, false, current.item.Id);
                        break;

                    case Office365ChangeType.Delete:
                        // A single Item takes precedence over the Items list, and RemoveObject
                        // runs even when the container removal reported failure.
                        if (current.change.Item != null)
                        {
                            success = await RemoveContainerAsync(task, current.change.Item, task.CancellationSource.Token);
                            RemoveObject(current.change.Item.Guid);
                        }
                        else if (current.change.Items != null)
                        {
                            success = true;
                            // Every item is attempted even after one fails, and any failure makes
                            // the whole result false; an empty list leaves it true.
                            foreach (var item in current.change.Items)
                            {
                                if (!await RemoveContainerAsync(task, item, task.CancellationSource.Token))
                                {
                                    success = false;
                                }
                                RemoveObject(item.Guid);
                            }
                        }
                        else
                            throw new InvalidOperationException("No items to remove");
                        break;

                    default:
                        throw new NotImplementedException($"Action {current.change.ChangeType} is not implemented yet");
                }

                return (current.item, current.change.ChangeType, success);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller stops instead of recording the change as
                // a failure.
                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions are logged and returned as unsuccessful, keeping the folder and
                // change type in the result.
                Logger.ErrorWithSource(ex, $"has thrown an exception");
                return (current.item, current.change.ChangeType, false);
            }
        }

        internal Akka.Streams.FlowShape<(Message, Office365ChangeType, string), (Message, Office365ChangeType, bool, bool, Exception)> ProcessItemChangesInGraph(GraphDsl.Builder<Akka.NotUsed> builder)
        {
            // A Balance with a single output only forwards elements, serving as the stage's one
            // inlet.
            var workerSplitter = builder.Add(new Balance<(Message item, Office365ChangeType change, string targetContainer)>(1));
            // Two inputs, one for each branch fed by the broadcast below.
            var merger = builder.Add(new Merge<(Message item, Office365ChangeType change, bool success, bool delete, Exception exception)>(2));

            var removeGraphEntryFlow = Flow.Create<(Message item, Office365ChangeType change, string targetContainer)>()
                .Select(current =>
                {
                    Logger.Verbose("Remove message {message}", current.item.Id);
                    return current.item;
                })
                .GroupedWithin(25, TimeSpan.FromSeconds(5))
                .SelectAsync(1, messages => MoveChangesToTempFolderAsync(messages))
                .SelectMany(a => a);

            // Each result goes to both branches, but their Where conditions are opposite, so every
            // element reaches the merger exactly once.
            var itemBroadCast = builder.Add(new Broadcast<(Message item, ProtectedObjectDetails targetContainer, bool success)>(2));

            var sendFlow = Flow.Create<(Message item, ProtectedObjectDetails targetContainer, bool success)>()
                .Where(current => current.targetContainer?.Guid == null)
                .Select(current => (current.item, current.success));

            var itemFlow = Flow.Create<(Message item, ProtectedObjectDetails targetContainer, bool success)>()
                .Where(current => current.targetContainer?.Guid != null);

            // Results without a container Guid are logged at Verbose level and reported as Delete
            // with delete false and no exception.
            var sendResultItemFlow = Flow.FromFunction<(Message item, bool success), (Message item, Office365ChangeType change, bool success, bool delete, Exception exception)>((current) =>
            {
                Logger.Verbose("Remove message (sender) {message}", current.item.Id);
                return (current.item, Office365ChangeType.Delete, current.success, false, null);
            });

            // Results with a container Guid are reported the same way but are not logged.
            var itemResultFlow = Flow.FromFunction<(Message item, ProtectedObjectDetails targetContainer, bool success), (Message item, Office365ChangeType change, bool success, bool delete, Exception exception)>((current) =>
            {
                return (current.item, Office365ChangeType.Delete, current.success, false, null);
            });

            builder.From(workerSplitter)
                .Via(removeGraphEntryFlow)
                .Via(itemBroadCast)
                .Via(sendFlow)
                .Via(sendResultItemFlow)
                .To(merger);

            builder.From(itemBroadCast)
                .Via(itemFlow)
                .Via(itemResultFlow)
                .To(merger);

            // The outer flow takes input at the balance inlet and emits from the merge outlet.
            return new FlowShape<(Message, Office365ChangeType, string), (Message, Office365ChangeType, bool, bool, Exception)>(workerSplitter.In, merger.Out);
        }
    }
}

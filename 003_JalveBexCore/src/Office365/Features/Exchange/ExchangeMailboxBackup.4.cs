/*
 * Builds the Akka.NET stream stages that back up Microsoft Graph mail folders and messages.
 * Messages pass through a flow that downloads each message's raw content, writes it through the
 * stage provider and reports the bytes saved. Folder changes pass through a separate flow that
 * applies each change type to a shared dictionary of target containers. Both the folder flow and
 * the move or rename helper add entries to that dictionary and mark entries deleted. A sink logs
 * each message outcome and writes audit entries. Metadata for a message is derived from its Graph
 * fields and its attachment list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Akka;
using Akka.Streams.Dsl;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Selridor.Interfaces;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.TaskDetails;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Features.Exchange
{
    internal partial class ExchangeMailboxBackup : BackupFeatureAkkaBase<MailFolder, Message>
    {
        /// <summary>
        /// Derives the searchable metadata for one message; the attachments argument must not be
        /// null, because Select is called on it directly.
        /// </summary>
        private EmailMetadata CreateMetadata(Message message, List<Attachment> attachments)
        {
            var meta = new EmailMetadata
            {
                Date = message.SentReceivedTimeOrDefault()
            };
            // Received time takes priority over sent time. If only SentDateTime is set, it is
            // used; if both are null, ReceiveSentDateTime becomes 0.
            var dateTime = message.ReceivedDateTime ?? message.SentDateTime;
            meta.ReceiveSentDateTime = dateTime?.ToUniversalTime().ToUnixTimeMilliseconds() ?? 0L;
            // From is null-safe only at the From level. Recipient lists that are null stay null
            // rather than becoming empty lists.
            meta.From = message.From?.EmailAddress.Address;
            meta.To = message.ToRecipients?.Select(s => s.EmailAddress.Address).ToList();
            meta.Cc = message.CcRecipients?.Select(s => s.EmailAddress.Address).ToList();
            meta.Bcc = message.BccRecipients?.Select(s => s.EmailAddress.Address).ToList();
            meta.Subject = message.Subject;
            // The calendar method is filled from the message's OData type string.
            meta.Calendar = new EmailMetadata.EmailCalendar
            {
                Method = message.ODataType
            };
            // Each attachment maps to its name and size, and a missing size is stored as 0.
            meta.Attachments = attachments.Select(s => new EmailMetadata.EmailAttachment
            {
                Name = s.Name,
                Size = s?.Size ?? 0
            }).ToList();
            return meta;
        }

        /// <summary>
        /// The input tuple is the message, its change type, a string, the metadata response, a flag
        /// and an exception. The output adds a success flag and the three guids from the metadata
        /// response. The input flag and exception are passed through unchanged. SelectAsync runs up
        /// to ConcurrencySize downloads at once and still emits results in input order.
        /// </summary>
        private Flow<(Message, Office365ChangeType, string, FileMetadataResponse, bool, Exception), (Message, Office365ChangeType, bool, string, string, string, bool, ValueTuple<Exception>), NotUsed> SaveFilesToFileSystem(
            IOffice365TaskDetails task, User sourceAccount)
        {
            return Flow
                .Create<(Message, Office365ChangeType, string, FileMetadataResponse, bool, Exception)>()
                .SelectAsync(Configuration.ConcurrencySize, async data =>
                {
                    try
                    {
                        // Saving is skipped when the metadata response is present but invalid, or
                        // when the incoming flag is set. A null response does not match the
                        // property pattern. The skipped result carries no guids and forwards the
                        // incoming exception.
                        if (data.Item4 is {IsValid: false} || data.Item5)
                        {
                            Logger.Verbose("Save to filesystem is failed for {message}", data.Item1.Id);
                            return (data.Item1, data.Item2, false, default(string), default(string), default(string),
                                data.Item5, new ValueTuple<Exception>(data.Item6));
                        }

                        Logger.Verbose("Start save to filesystem for {message}", data.Item1.Id);
                        // The whole message body is loaded into memory as a byte array before it
                        // is written.
                        var messageContent =
                            await _messageProvider.GetValueAsync(sourceAccount.Id, data.Item1.Id);

                        // Records the byte length under the "size" key of AdditionalData,
                        // replacing any earlier value.
                        data.Item1.AdditionalData["size"] = (long) messageContent.Length;

                        // Empty content uses Stream.Null, so nothing is allocated and the later
                        // length counters add zero.
                        await using var stream = messageContent.Length == 0
                            ? Stream.Null
                            : new MemoryStream(messageContent);

                        // The response object tells the stage provider where the content goes.
                        await StageProvider.SaveAsync(stream, data.Item4);

                        // The same byte count is added to the running backup size and published as
                        // a delta diagnostic. For a 2048-byte message, both receive 2048.
                        _backupSize.AddAndGet(stream.Length);
                        await Mediator
                            .Publish(new DiagnosticData(task.Guid, task.FeatureId,
                                deltaReceiver: new DeltaCounter(null, stream.Length), taskState: TaskStateType.RUNNING), task.CancellationSource.Token);
                        Logger.Verbose("Finish save to filesystem for {message}", data.Item1.Id);

                        // Success returns the protected object, version and temp guids from the
                        // metadata response.
                        return (data.Item1, data.Item2, true, data.Item4.ProtectedObjectGuid,
                            data.Item4.ProtectedObjectVersionGuid, data.Item4.TempGuid, data.Item5, new ValueTuple<Exception>(data.Item6));
                    }
                    catch (ServiceException e) when (e.IsMatch("ErrorItemNotFound"))
                    {
                        Logger.WarningWithSource("item {item} is skip by {errorCode}",
                            nameof(ExchangeMailboxBackup), nameof(SaveFilesToFileSystem), data.Item1.Id, e.Error.Code);
                        return (data.Item1, data.Item2, false, data.Item4?.ProtectedObjectGuid,
                            data.Item4?.ProtectedObjectVersionGuid, data.Item4?.TempGuid, data.Item5, new ValueTuple<Exception>(e));
                    }
                    catch (InvalidFileSizeException e)
                    {
                        // A size mismatch is logged with the message id and temp guid, recorded
                        // against the message id, and returned as a failure.
                        Logger.Error(
                            "Files size don't match. File details: Name={dataMessageId}.eml, TempGuid={dataMetadataResponseTempFileName}, Id={dataMessageId}",
                            data.Item1.Id, data.Item4.TempGuid, data.Item1.Id);
                        ErrorHandler.SetError(data.Item1.Id, e);
                        return (data.Item1, data.Item2, false, data.Item4?.ProtectedObjectGuid,
                            data.Item4?.ProtectedObjectVersionGuid, data.Item4?.TempGuid, data.Item5, new ValueTuple<Exception>(e));
                    }
                    catch (DeviceOutOfSpaceException)
                    {
                        // Out-of-space is rethrown so that it fails the stream stage instead of
                        // becoming a per-message failure.
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Any other exception is logged, recorded against the message id and
                        // turned into a failure tuple. The stream keeps running.
                        Logger.ErrorWithSource(e, "has thrown an exception", nameof(ExchangeMailboxBackup),
                            nameof(SaveFilesToFileSystem));
                        ErrorHandler.SetError(data.Item1.Id, e);
                        return (data.Item1, data.Item2, false, data.Item4?.ProtectedObjectGuid,
                            data.Item4?.ProtectedObjectVersionGuid, data.Item4?.TempGuid, data.Item5, new ValueTuple<Exception>(e));
                    }
                });
        }

        /// <summary>
        /// Parallelism is 1, so folder changes are applied one at a time in arrival order. This
        /// matters because each change can add entries to the shared targetContainers dictionary or
        /// mark entries deleted. The output is the folder, its change type and whether the change
        /// was applied.
        /// </summary>
        private Flow<(MailFolder, Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>), (MailFolder, Office365ChangeType, bool), NotUsed> ExecuteActionOnMailFolder(
            IOffice365TaskDetails task, ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers)
        {
            return Flow
                .Create<(MailFolder, Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>)>()
                .SelectAsync(1, async current =>
                {
                    try
                    {
                        bool backedUp;
                        // ChangeType is a flag combination matched exactly. Any combination not
                        // listed, such as Rename with Update, throws NotImplementedException,
                        // which the catch below turns into a false result.
                        switch (current.Item2.ChangeType)
                        {
                            case Office365ChangeType.Add:
                                // The new container goes under the supplied parent container. It
                                // is named after the folder, stamped with the current Unix time in
                                // milliseconds, and linked to the folder id.
                                var newContainer = CreateContainer(task, current.Item2.Container,
                                    current.Item1.DisplayName, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                                    current.Item1.Id);
                                if (newContainer?.Guid == null)
                                    throw new InvalidOperationException(
                                        $"Can't create container with externalId: '{current.Item1.Id}'");
                                // A duplicate guid makes TryAdd fail. The exception raised here is
                                // caught below, and the result is false.
                                if (!targetContainers.TryAdd(newContainer.Guid, newContainer))
                                    throw new InvalidOperationException(
                                        $"Can't add container to list with externalId: '{current.Item1.Id}' and Id: '{newContainer.Guid}'");
                                backedUp = true;
                                break;
                            case Office365ChangeType.None:
                                backedUp = true;
                                break;
                            // Rename passes no new parent, so the helper reuses the container's
                            // current parent.
                            case Office365ChangeType.Rename:
                                backedUp = MoveOrRenameContainer(task, targetContainers,
                                    current.Item2.Item.Guid,
                                    newName: current.Item1.DisplayName);
                                break;
                            case Office365ChangeType.Move:
                                // Move passes withoutDeleted as the negation of the item's Deleted
                                // flag. When the moved container is already deleted, its deleted
                                // descendants are also recreated.
                                backedUp = MoveOrRenameContainer(task, targetContainers,
                                    current.Item2.Item.Guid,
                                    current.Item2.Container,
                                    null, !current.Item2.Item.Deleted);
                                break;
                            case Office365ChangeType.Rename | Office365ChangeType.Move:
                                backedUp = MoveOrRenameContainer(task, targetContainers,
                                    current.Item2.Item.Guid,
                                    current.Item2.Container,
                                    current.Item1.DisplayName);
                                break;
                            case Office365ChangeType.Update:
                            case Office365ChangeType.Undelete:
                            case Office365ChangeType.Undelete | Office365ChangeType.Update:
                                // Update, Undelete and their combination all go through
                                // UpdateContainer, with false and the folder id.
                                backedUp = UpdateContainer(task, targetContainers,
                                    current.Item2.Item.Guid,
                                    false,
                                    current.Item1.Id);
                                break;
                            case Office365ChangeType.Delete:
                                // A single item is removed synchronously with no cancellation
                                // token. The removal counters are then updated, and the item and
                                // its whole subtree are marked deleted.
                                if (current.Item2.Item != null)
                                {
                                    backedUp = RemoveContainerAsync(task, current.Item2.Item, CancellationToken.None)
                                        .GetAwaiter().GetResult();
                                    await IncrementCountersForDeletedContainersAsync(current.Item2.Item.Guid);
                                    MarkContainerDeleted(current.Item2.Item.Guid, targetContainers);
                                }
                                else if (current.Item2.Items != null)
                                {
                                    // With a list of items, each one is removed using the task's
                                    // token. The result is false if any single removal fails, but
                                    // the loop still processes every item.
                                    backedUp = true;
                                    foreach (var containerToRemove in current.Item2.Items)
                                    {
                                        if (!await RemoveContainerAsync(task, containerToRemove,
                                                task.CancellationSource.Token))
                                            backedUp = false;
                                        await IncrementCountersForDeletedContainersAsync(containerToRemove.Guid);
                                        MarkContainerDeleted(containerToRemove.Guid, targetContainers);
                                    }
                                }
                                else
                                {
                                    // A delete with neither an item nor an item list becomes a
                                    // false result through the catch below.
                                    throw new InvalidOperationException("No items to remove");
                                }

                                break;
                            default:
                                throw new NotImplementedException(
                                    $"Action {current.Item2.ChangeType} is not implemented yet");
                        }

                        return (current.Item1, current.Item2.ChangeType, backedUp);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so that it stops the stream instead of
                        // reporting a false result.
                        throw;
                    }
                    catch (Exception e)
                    {
                        // The full container dictionary and the current change are logged for
                        // diagnosis before the change is reported as not applied.
                        Logger.ErrorWithSource(e, "has thrown an exception.\nContainers: {@containers}\nData: {@data}",
                            nameof(ExchangeMailboxBackup), nameof(ExecuteActionOnMailFolder), targetContainers,
                            current);
                        return (current.Item1, current.Item2.ChangeType, false);
                    }
                });
        }

        /// <summary>
        /// Recursively marks the given container and every descendant whose Parent.Guid matches as
        /// deleted. For A with child B and grandchild C, it marks A, then B, then C. A guid missing
        /// from the dictionary throws KeyNotFoundException.
        /// </summary>
        public void MarkContainerDeleted(string itemGuid, IDictionary<string, ProtectedObjectDetails> containers)
        {
            containers[itemGuid].Deleted = true;
            foreach (var item in containers.Values.Where(w => w.Parent.Guid == itemGuid)) 
                MarkContainerDeleted(item.Guid, containers);
        }

        /// <summary>
        /// Moves or renames a container by removing it from the target and recreating it, together
        /// with its descendants, under the new parent or name. Descendants are found by path
        /// prefix. For a container with Path "root" and Name "A", entries at "root/A" and
        /// "root/A/..." match. Sorting by slash count puts parents before their children, and ties
        /// are ordered by name.
        /// </summary>
        private bool MoveOrRenameContainer(IOffice365TaskDetails task,
            ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers, string containerGuid,
            ProtectedObjectDetails newParent = null, string newName = null, bool withoutDeleted = true)
        {
            try
            {
                var container = targetContainers[containerGuid];
                var items = targetContainers.Where(item => item.Value.Path == container.Path + "/" + container.Name ||
                                                           item.Value.Path.StartsWith(container.Path + "/" + container.Name + "/"))
                    .Where(w => !withoutDeleted || !w.Value.Deleted)
                    .OrderBy(item => item.Value.Path.Count(c => c == '/'))
                    .ThenBy(item => item.Value.Name)
                    .ToList();

                // If removal fails, the method returns false before it changes any dictionary
                // state.
                if (!RemoveContainerAsync(task, container, CancellationToken.None).GetAwaiter().GetResult()) return false;
                container.Deleted = true;
                // The old container and its descendants stay in the dictionary but are marked
                // deleted.
                items.ForEach(item => item.Value.Deleted = true);

                // The parent and name default to the container's existing ones, which gives a
                // plain rename or a plain move.
                if (newParent == null) newParent = targetContainers[container.Parent.Guid];
                if (newName == null) newName = container.Name;
                var createContainer = CreateContainer(task, newParent, newName,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), container.ExternalSourceId);
                if (createContainer == null) return false;
                // Maps each old guid to its recreated container. It is seeded with the moved
                // container so that each descendant can find its new parent through its old
                // Parent.Guid. Depth ordering ensures that parent entry already exists.
                var newTargetContainers =
                    new ConcurrentDictionary<string, ProtectedObjectDetails>
                    {
                        [container.Guid] = createContainer
                    };
                var allCreated = true;
                foreach (var item in items)
                {
                    // Each descendant counts toward the total container count. Only successful
                    // creations publish a success item and advance the success count.
                    _totalContainersCount.Next();
                    var targetContainer = CreateContainer(task, newTargetContainers[item.Value.Parent.Guid],
                        item.Value.Name,
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), item.Value.ExternalSourceId);
                    if (targetContainer == null)
                    {
                        allCreated = false;
                        // The first failed creation stops the loop, and the method then returns
                        // false.
                        break;
                    }
                    newTargetContainers.TryAdd(item.Value.Guid, targetContainer);
                    Mediator.Publish(
                        new DiagnosticData(task.Guid, task.FeatureId,
                            successItems: new Counter(added: 1),taskState: TaskStateType.RUNNING), task.CancellationSource.Token);
                    _successContainersCount.Next();
                }

                // Recreated containers are added under their new guids. This happens even after an
                // early stop, so partially recreated subtrees are kept.
                newTargetContainers.ToList().ForEach(ntc => targetContainers.TryAdd(ntc.Value.Guid, ntc.Value));
                newTargetContainers.Clear();
                return allCreated;
            }
            catch (SelridorTaskCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception", nameof(ExchangeMailboxBackup),
                    nameof(MoveOrRenameContainer));
                return false;
            }
        }

        /// <summary>
        /// Handles up to 255 results in parallel. Each input holds the message, its change type, a
        /// success flag and a skip flag.
        /// </summary>
        private Sink<(Message, Office365ChangeType, bool, bool), Task> ReBackupItemsSink(string userAccountEmail)
        {
            return Sink.ForEachParallel<(Message, Office365ChangeType, bool, bool)>(255, current =>
            {
                switch (current.Item2)
                {
                    // Only Add and Delete produce audit entries. Success writes "Completed". A
                    // skip writes a null status along with the skip flag. A plain failure is only
                    // logged.
                    case Office365ChangeType.Add:
                    case Office365ChangeType.Delete:
                        if (current.Item3)
                        {
                            Logger.Information("'{@it}' '{@messageId}', action '{@action}', status 'completed'",
                                ItemType.Value, current.Item1.Id,
                                current.Item2);
                            AddToAuditLog(current.Item1, userAccountEmail, "Completed",
                                current.Item2 == Office365ChangeType.Add
                                    ? Office365ChangeType.Add
                                    : Office365ChangeType.Delete, false);
                        }
                        else if (current.Item4)
                        {
                            Logger.Error("'{@it}' '{@messageId}', action '{@action}', status 'skipped'",
                                ItemType.Value, current.Item1.Id,
                                current.Item2);
                            AddToAuditLog(current.Item1, userAccountEmail, null, current.Item2, current.Item4);
                        }
                        else
                        {
                            Logger.Error("'{@it}' '{@messageId}', action '{@action}', status 'failed'", ItemType.Value,
                                current.Item1.Id,
                                current.Item2);
                        }

                        break;
                    // Any other change type is logged as failed and gets no audit entry.
                    default:
                        Logger.ErrorWithSource("'{@it}' '{@messageId}', action '{@action}', status 'failed'",
                            nameof(ExchangeMailboxRestoreFeature), nameof(BackupItemsSink), ItemType.Value,
                            current.Item1.Id,
                            current.Item2);
                        break;
                }
            });
        }
    }
}

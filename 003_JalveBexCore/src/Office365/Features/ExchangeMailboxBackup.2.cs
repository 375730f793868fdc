/*
 * Works out, for each mailbox folder, what change to apply to its stored backup container, uploads
 * each message's raw content to the Selridor service, and records per-message results.
 * AddActionToMailFolder compares a Graph folder with the stored containers (keyed by external
 * source id, name and parent) and emits the folder paired with an Add, None, Delete, Move, Rename
 * or Update|Undelete change. BackupItems downloads each message's content through the message
 * provider, streams it to the service, and attaches email metadata to the new version; failures
 * are captured per message instead of ending the stream. BackupItemsSink consumes those results
 * and writes log and audit lines through AddToAuditLog.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Json;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Office365.Strategies;
using JalveBex.Core.Shared.Enums;
using Microsoft.Graph;
using MimeKit;
using Newtonsoft.Json;
using NotUsed = Akka.NotUsed;


/// <summary>
/// Provides the ability to back up Exchange email messages in a Microsoft 365 account.
/// </summary>
namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// Backup feature whose containers are mail folders and whose items are Graph messages; its
    /// members are Akka stream stages (a flow and a sink) plus an audit helper.
    /// </summary>
    internal class ExchangeMailboxBackup : BackupFeatureBase<MailFolder, Message>
    {
        #region Fields

        /// <summary>
        /// Used to upload message streams and to attach metadata to the resulting protected object
        /// versions.
        /// </summary>
        private readonly IPublicSelridorRestService _selridorRestService;
        /// <summary>
        /// Supplies a message's raw content for a given account id and message id.
        /// </summary>
        private readonly IMessageProvider _messageProvider;

        /// <summary>
        /// Path passed to ToElement for every uploaded message; all concurrent uploads in
        /// BackupItems read this same value.
        /// </summary>
        private string _containerPath;

        #endregion


        #region Methods

        /// <summary>
        /// In the shown code this is read only as a label in the sink's log lines.
        /// </summary>
        internal override Lazy<FileType> ItemType { get; }

        /// <summary>
        /// Adds an action to be executed to a Mail Folder.
        /// </summary>
        private Flow<MailFolder, (MailFolder Container, Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> Item), NotUsed> AddActionToMailFolder(
            OfficeTaskDetails task, ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers)
        {
            // Runs synchronously, one result per folder; an exception thrown here fails the stream
            // rather than a single element.
            return Flow.FromFunction<MailFolder, (MailFolder, Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>)>(mailFolder =>
            {
                Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> operation = null;

                // A forced full backup ignores any existing copy of the folder: every folder
                // becomes an Add under its live parent container.
                if (task.Options.ForceFullBackup)
                {
                    // SingleOrDefault throws if two non-deleted containers share the parent's
                    // external id, and returns null if there is none.
                    var parent = targetContainers.Values.SingleOrDefault(c =>
                        c.ExternalSourceId == mailFolder.ParentFolderId && !c.Deleted);

                    if (parent == null)
                    {
                        Logger.Error("Containers: {@containers}\nFolder: {@folder}", targetContainers, mailFolder);
                        throw new InvalidOperationException($"Can't find parent with Id: '{mailFolder.ParentFolderId}' for folder with Id: '{mailFolder.Id}'");
                    }

                    return (mailFolder, new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>
                    {
                        ChangeType = Office365ChangeType.Add,
                        Container = parent
                    });
                }

                // Every stored container with this folder's id, deleted or not; kept as a list
                // because the live-folder branch extends it.
                var existingContainers = targetContainers.Values.Where(c => c.ExternalSourceId == mailFolder.Id).ToList();

                if (IsItemRemoved(mailFolder))
                {
                    if (existingContainers.Any())
                    {
                        // Example: two stored copies, both already deleted, give equal counts, so
                        // nothing is left to delete and the change is None.
                        var deletedItems = existingContainers.FindAll(v => v.Deleted);

                        if (existingContainers.Count == deletedItems.Count)
                        {
                            operation = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> { ChangeType = Office365ChangeType.None };
                        }
                        else
                        {
                            var notDeleted = existingContainers.Where(v => !v.Deleted).ToList();

                            // Duplicate live copies are all deleted through Items; a single live
                            // copy goes through Item.
                            if (notDeleted.Count > 1)
                            {
                                Logger.WarningWithSource("Found duplicate entry for object with ExternalSourceId: {id}", "ExchangeMailboxBackup", "AddActionToMailFolder", new object[] { mailFolder.Id });
                                operation = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> { ChangeType = Office365ChangeType.Delete, Items = notDeleted };
                            }
                            else
                            {
                                operation = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> { ChangeType = Office365ChangeType.Delete, Item = notDeleted.FirstOrDefault() };
                            }
                        }
                    }
                    else
                    {
                        // The folder was removed and was never stored, so there is nothing to do.
                        operation = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> { ChangeType = Office365ChangeType.None };
                    }
                }
                else
                {
                    // A live folder must have a live parent container; a missing parent stops the
                    // stream with an exception.
                    var parent = targetContainers.Values.SingleOrDefault(c =>
                        c.ExternalSourceId == mailFolder.ParentFolderId && !c.Deleted);

                    if (parent == null)
                    {
                        Logger.Error("Containers: {@containers}\nFolder: {@folder}", targetContainers, mailFolder);
                        throw new InvalidOperationException($"Can't find parent with Id: '{mailFolder.ParentFolderId}' for folder with Id: '{mailFolder.Id}'");
                    }

                    // Also takes containers under the same parent with the same name but a
                    // different external id, so a folder whose id changed can be matched to its
                    // old container.
                    existingContainers.AddRange(targetContainers.Values.Where(c =>
                        c.ExternalSourceId != mailFolder.Id && c.Name == mailFolder.DisplayName &&
                        c.Parent.Guid == parent.Guid));

                    if (existingContainers.Any())
                    {
                        ProtectedObjectDetails container;

                        // One match is used as is; if every match is deleted, the first one with
                        // this name under this parent is picked (possibly none); otherwise the
                        // first live match wins.
                        if (existingContainers.Count == 1)
                            container = existingContainers.First();
                        else if (existingContainers.All(v => v.Deleted))
                            container = existingContainers.FirstOrDefault(v => v.Parent.Guid == parent.Guid && v.Name == mailFolder.DisplayName);
                        else
                            container = existingContainers.FirstOrDefault(v => !v.Deleted);

                        // No usable container was found, so the folder is added under its parent.
                        if (container == null)
                        {
                            operation = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>
                            {
                                ChangeType = Office365ChangeType.Add,
                                Container = parent
                            };
                        }
                        else if (!container.Deleted && container.Name == mailFolder.DisplayName && container.Parent.Guid == parent.Guid && container.ExternalSourceId == mailFolder.Id)
                        {
                            // Live container with the same id, name and parent: unchanged, but the
                            // container is passed on for the folder's items.
                            operation = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>
                            {
                                ChangeType = Office365ChangeType.None,
                                Container = parent,
                                Item = container
                            };
                        }
                        else
                        {
                            // Live container with the same id whose name or parent differs from
                            // the folder.
                            if (!container.Deleted && container.ExternalSourceId == mailFolder.Id)
                            {
                                if (container.Name == mailFolder.DisplayName && container.Parent.Guid != parent.Guid)
                                {
                                    // Repeats the parent lookup with the same condition, using
                                    // First instead of SingleOrDefault.
                                    var currentParent = targetContainers.Values.First(c =>
                                        c.ExternalSourceId == mailFolder.ParentFolderId && !c.Deleted);

                                    operation = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>
                                    {
                                        ChangeType = Office365ChangeType.Move,
                                        Container = currentParent,
                                        Item = container
                                    };
                                }
                                else if (container.Name != mailFolder.DisplayName && container.Parent.Guid == parent.Guid)
                                {
                                    // Same parent, new display name: rename the stored container.
                                    operation = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>
                                    {
                                        ChangeType = Office365ChangeType.Rename,
                                        Container = parent,
                                        Item = container
                                    };
                                }
                                else
                                {
                                    // Both name and parent differ, so the two change flags are
                                    // combined with a bitwise OR.
                                    operation = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>
                                    {
                                        ChangeType = Office365ChangeType.Move | Office365ChangeType.Rename,
                                        Container = parent,
                                        Item = container
                                    };
                                }
                            }
                            else
                            {
                                // The chosen container is deleted or was matched by name under a
                                // different id. Example: a folder deleted and recreated with the
                                // same name gets a new id, the old deleted container is found by
                                // name, and it is reused through Update|Undelete.
                                operation = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>
                                {
                                    ChangeType = Office365ChangeType.Update | Office365ChangeType.Undelete,
                                    Container = parent,
                                    Item = container
                                };
                            }
                        }
                    }
                    else
                    {
                        operation = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>
                        {
                            ChangeType = Office365ChangeType.Add,
                            Container = parent
                        };
                    }
                }

                // Every branch that reaches this point has assigned an operation.
                return (mailFolder, operation);
            });
        }

        /// <summary>
        /// Backup messages by operations.
        /// </summary>
        private Flow<(Message Message, Office365ChangeType Action, string FileName), (Message Message, Office365ChangeType Action, bool IsBackedUp, bool IsSkip, Exception Exception), NotUsed>
            BackupItems(OfficeTaskDetails task, ProtectedObjectDetails container, User sourceAccount)
        {
            // SelectAsync keeps up to three uploads in flight and emits results in input order.
            return Flow.Create<(Message Message, Office365ChangeType Action, string FileName)>()
                .SelectAsync(3, async current =>
                {
                    var isBackedUp = false;
                    Exception exception = null;

                    try
                    {
                        // The returned content is wrapped in a MemoryStream, which is both
                        // measured and uploaded.
                        var sourceContent = await _messageProvider.GetValueAsync(sourceAccount.Id, current.Message.Id);

                        using (var stream = new MemoryStream(sourceContent))
                        {
                            // The content length is stored in the message's additional data before
                            // the message is turned into an element.
                            current.Message.AdditionalData["size"] = stream.Length;
                            var element = current.Message.ToElement(_containerPath);

                            // The metadata carries the message's OData type as the calendar method
                            // and is sent only after a successful upload.
                            var metadata = new EmailMetadate
                            {
                                Calendar = new EmailCalendarMetadate
                                {
                                    Method = current.Message.ODataType
                                }
                            };

                            // The upload is made under the task user's guid and stops when the
                            // task's cancellation source is cancelled.
                            var result = await _selridorRestService.PutStreamAsync<ElementResponse>(task.UserSettings.User.Guid, element, stream, task.CancellationSource.Token);

                            // Success needs returned elements and error code 0; metadata is
                            // attached only when a version guid comes back, but the message counts
                            // as backed up either way.
                            if (result?.Content?.Elements != null && result.ErrorCode == 0)
                            {
                                if (!string.IsNullOrWhiteSpace(result.Content.Elements.VersionGuid))
                                {
                                    await _selridorRestService.AddMetadataToProtectedObjectVersionAsync(result.Content.Elements.VersionGuid,
                                        new MetadataChangeRequest<EmailMetadate> { Metadata = metadata },
                                        task.CancellationSource.Token);
                                }

                                isBackedUp = true;
                            }
                            else if (result != null)
                            {
                                // Either exception is caught below, so a server failure is
                                // recorded for this message and the stream continues.
                                throw new ServerOperationFailedException(result.ErrorCode, result.ErrorResponse);
                            }
                            else
                            {
                                throw new ServerException();
                            }
                        }
                    }
                    catch (Microsoft.Graph.ServiceException e) when (e.IsMatch("ErrorItemNotFound"))
                    {
                        // A message missing in Exchange is only logged as a warning: it is not
                        // passed to ErrorHandler, and the exception is still returned with IsSkip
                        // false.
                        Logger.WarningWithSource("item {item} is skip by {errorCode}", "ExchangeMailboxBackup", "BackupItems", new object[] { current.Message.Id, e.Error.Code });
                        return (current.Message, current.Action, isBackedUp, false, e);
                    }
                    catch (Exception e)
                    {
                        // Any other failure is logged and recorded in ErrorHandler under the
                        // message id; the element then flows on with IsBackedUp false.
                        Logger.ErrorWithSource(e, "has thrown an exception", "ExchangeMailboxBackup", "BackupItems");

                        ErrorHandler.SetError(current.Message.Id, e);
                        exception = e;
                    }

                    // IsSkip is false on every path through this flow.
                    return (current.Message, current.Action, isBackedUp, false, exception);
                });
        }

        /// <summary>
        /// Adds a message entry to the audit log.
        /// </summary>
        private void AddToAuditLog(Message msg, string userAccountEmail, string status, Office365ChangeType action, bool skipped = false)
        {
            string subject = null,
                index = null,
                operationStatus = null;

            // The first case applies only to deletes whose message carries a stored
            // "ReceiveSentDateTime" value; the var pattern in the second case catches every other
            // combination.
            switch ((msg, action))
            {
                case (_, Office365ChangeType.Delete) when msg.AdditionalData != null && msg.AdditionalData.TryGetValue("ReceiveSentDateTime", out var value):
                    {
                        index = value?.ToString() ?? string.Empty;
                        break;
                    }
                case var (item, _):
                    {
                        // The received time is preferred, then the sent time, each converted to
                        // local time; with neither, the index is empty.
                        index = item.ReceivedDateTime?.ToLocalTime().ToString() ?? item.SentDateTime?.ToLocalTime().ToString() ?? string.Empty;
                        break;
                    }
            }

            var middle = index;
            // The subject is cut to at most 99 characters; a 150-character subject keeps its first
            // 99.
            subject = msg.Subject?.Substring(0, Math.Min(msg.Subject.Length, 99));
            // The index becomes the time text, a tab, then the subject, or "<empty subject>" when
            // the subject is null or empty.
            index = $"{middle}\t{(string.IsNullOrEmpty(subject) ? $"<empty subject>" : subject)}";

            switch (action)
            {
                // A delete logs the enum name itself, whatever the status or skipped flag are.
                case Office365ChangeType.Delete:
                    operationStatus = action.ToString();
                    break;
                default:
                    // For other actions the skipped flag wins over status; otherwise the result
                    // reads, for example, "Backup Completed".
                    if (skipped)
                    {
                        operationStatus = "Skipped";
                    }
                    else
                    {
                        operationStatus = $"Backup {status}";
                    }

                    break;
            }

            // Writes one tab-separated audit line: operation, account, the fixed type "Message",
            // and the index.
            Logger.Information("\t{operation}\t{account}\t{type}\t{@object}",
                new object[]
                {
                    operationStatus,
                    userAccountEmail,
                    "Message",
                    index
                });
        }

        /// <summary>
        /// Writes the action result of BackupItems.
        /// </summary>
        private Sink<(Message Message, Office365ChangeType Action, bool IsBackedUp, bool IsSkip), Task> BackupItemsSink(string userAccountEmail)
        {
            // Handles each backup result in arrival order; the returned task completes when the
            // stream ends.
            return Sink.ForEach<(Message Message, Office365ChangeType Action, bool IsBackedUp, bool IsSkip)>(current =>
            {
                #region Local methods
                void LocalActionLogAndWriteToAudit()
                {
                    // Only plain Add and Delete are handled; combined flag values such as Move |
                    // Rename do not match either comparison.
                    if (current.Action == Office365ChangeType.Add || current.Action == Office365ChangeType.Delete)
                    {
                        // A backed-up item gets an information log and a "Completed" audit entry;
                        // the conditional passes the same action through.
                        if (current.IsBackedUp)
                        {
                            Logger.Information("'{@it}' '{@messageId}', action '{@action}', status 'completed'", ItemType.Value,
                                current.Message.Id, current.Action);

                            AddToAuditLog(current.Message, userAccountEmail, "Completed",
                                current.Action == Office365ChangeType.Add
                                    ? Office365ChangeType.Add
                                    : Office365ChangeType.Delete,
                                false);
                        }
                        else if (current.IsSkip)
                        {
                            // A skipped item is audited with the skipped flag, which AddToAuditLog
                            // turns into "Skipped" unless the action is Delete.
                            Logger.Warning("'{@it}' '{@messageId}', action '{@action}', status 'skipped'", ItemType.Value,
                                current.Message.Id, current.Action);

                            AddToAuditLog(current.Message, userAccountEmail, null, current.Action,
                                current.IsSkip);
                        }
                        else
                        {
                            // A failed item is only logged as a warning and gets no audit entry.
                            Logger.Warning("'{@it}' '{@messageId}', action '{@action}', status 'failed'", ItemType.Value,
                                current.Message.Id, current.Action);
                        }
                    }
                    else
                    {
                        // Any other action throws inside the sink, which ends the stream with this
                        // exception.
                        throw new NotImplementedException("Action has not been implemented yet");
                    }
                }
                #endregion


                // The local method runs once for each element the sink receives.
                LocalActionLogAndWriteToAudit();

            });
        }

        #endregion
    }
}

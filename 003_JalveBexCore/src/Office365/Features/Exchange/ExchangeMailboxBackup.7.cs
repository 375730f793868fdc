/*
 * Two mailbox backup helpers. One matches Graph messages against protected objects already stored
 * under the current container. The other fetches the attachment details of one message. Both catch
 * failures, log them and, except for a not-found message or a cancellation, record the message id
 * with ErrorHandler. Each then returns a result flagged as failed instead of throwing. RemoveItems
 * rethrows SelridorTaskCanceledException untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Selridor.Extensions;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Extensions;
using Microsoft.Graph;
using Newtonsoft.Json;
using Serilog;

namespace JalveBex.Core.Office365.Features.Exchange
{
    internal partial class ExchangeMailboxBackup : BackupFeatureAkkaBase<MailFolder, Message>
    {
        /// <summary>
        /// On success, returns one entry per distinct message id, with Create true. Each entry
        /// holds the stored protected object when one exists under the container, or null when none
        /// does. On failure, every input message, duplicates included, comes back with an empty
        /// ProtectedObjectDetails and Create false.
        /// </summary>
        private async Task<List<(Message Message, ProtectedObjectDetails ProtectedObjectDetails, bool Create)>> RemoveItems(
            IEnumerable<Message> messages)
        {
            // Materialised once, so the same messages feed both the search and the error path.
            var itemList = messages.ToList();

            try
            {
                // TryAdd keeps the first message for each id and drops later duplicates. For
                // example, ids A, B, A give two entries, A and B.
                var items = new Dictionary<string, Message>();
                foreach (var item in itemList)
                    items.TryAdd(item.Id, item);

                // Limits the search to non-deleted objects of ItemType that sit directly under the
                // current container (not recursive) and match these message ids.
                var searchRequest = new ProtectedObjectUserSearchRequest
                {
                    ExternalSourceIds = items.Values.Select(message => message.Id),
                    Deleted = false,
                    Types = new List<FileType> {ItemType.Value},
                    Recursive = false,
                    Parent = new NameAndGuidListRecord
                    {
                        Guid = container.Guid,
                        Name = container.Name
                    }
                };

                var selridorList = await _selridorRestService.SearchProtectedObjectAsync(searchRequest);

                // ToDictionary throws on a duplicate ExternalSourceId in the response. That
                // exception lands in the general catch below, so the whole batch is marked failed.
                var runnersSelridor = selridorList.ToDictionary(kvp => kvp.ExternalSourceId, kvp => kvp);

                var result =
                    new List<(Message Message, ProtectedObjectDetails ProtectedObjectDetails, bool Create)>();

                // Both branches set Create to true. They differ only in the
                // ProtectedObjectDetails, which is null when the message has no stored
                // counterpart.
                foreach (var kvp in items)
                    if (runnersSelridor.TryGetValue(kvp.Key, out var g))
                        result.Add((items[kvp.Key], runnersSelridor[kvp.Key], true));
                    else
                        result.Add((items[kvp.Key], default(ProtectedObjectDetails), true));

                return result;
            }
            catch (SelridorTaskCanceledException)
            {
                // Cancellation reaches the caller without being logged or recorded as an item
                // error.
                throw;
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeMailboxBackup),
                    nameof(RemoveItems));

                // Each message in the batch is recorded as failed with the same exception.
                foreach (var message in itemList)
                    ErrorHandler.SetError(message.Id, ex);

                return itemList.Select(s => (s, new ProtectedObjectDetails(), false)).ToList();
            }
        }


        /// <summary>
        /// Returns the input triple extended with the attachment list, a success flag and any
        /// caught exception. Exceptions raised in the try block are caught, so callers must read
        /// Result and Exception to detect failure.
        /// </summary>
        private async Task<(Message Message, Office365ChangeType ChangeType, string TempGuid,
                List<Attachment> Attachments,
                bool Result, Exception Exception)> GetAttachmentsInformation(
                (Message Message, Office365ChangeType ChangeType, string TempGuid) current,
                string userId)
        {
            try
            {
                Logger.Verbose("Get attachments information {message}", current.Message.Id);


                List<Attachment> attachments;
                // The property pattern is false for a null message and for HasAttachments false or
                // null. Only messages flagged with attachments cost a service call; the others get
                // an empty list.
                if (current.Message is {HasAttachments: true})
                    attachments = await _messageProvider.GetAttachmentsInformationAsync(userId,
                        current.Message.Id);
                else
                    attachments = new List<Attachment>();

                return (current.Message, current.ChangeType, current.TempGuid, attachments, true, null);
            }
            catch (ServiceException ex) when (ex.IsMatch("ErrorItemNotFound"))
            {
                // A message the service reports as ErrorItemNotFound is only logged as a warning.
                // Unlike other failures, it is not recorded with ErrorHandler.
                Logger.WarningWithSource("item {item} is skip by {errorCode}", nameof(ExchangeMailboxBackup),
                    nameof(GetAttachmentsInformation), current.Message.Id, ex.Error.Code);
                return (current.Message, current.ChangeType, current.TempGuid, new List<Attachment>(), false,
                    ex);
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeMailboxBackup),
                    nameof(GetAttachmentsInformation));
                // Any other failure is recorded against the message id, then returned with an
                // empty list, Result false and the exception.
                ErrorHandler.SetError(current.Message.Id, ex);
                return (current.Message, current.ChangeType, current.TempGuid, new List<Attachment>(), false, ex);
            }
        }
    }
}

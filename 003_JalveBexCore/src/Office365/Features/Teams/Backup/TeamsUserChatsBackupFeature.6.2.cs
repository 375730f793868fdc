/*
 * Streams a user's Teams chat messages for backup as DetailsBackupMessage items.
 * GetTeamsUserChatMessages lists the user's chats through the Graph provider, pages each chat's
 * messages, and converts each one with GenerateDetailsBackupMessageFromTeamsMessageAsync. The
 * converter builds the body or a deleted-message placeholder, metadata, attachment information and
 * sender details, and returns null on failure. The enumerator drops those nulls, so one bad
 * message does not end the stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.DTO.Constants;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.Exchange.Backup;
using JalveBex.Core.Office365.Features.Exchange.Restore;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Messages.Register;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Office365.Services.Settings;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Task = System.Threading.Tasks.Task;

namespace JalveBex.Core.Office365.Features.Teams.Backup
{
    public partial class TeamsUserChatsBackupFeature : BackupFeatureBase, IBackupTask
    {
        /// <summary>
        /// Lazily yields converted messages, so nothing is requested from Graph until the caller
        /// starts enumerating.
        /// </summary>
        public async IAsyncEnumerable<DetailsBackupMessage?> GetTeamsUserChatMessages(string uid,
            IUserCloudTask cloudTask, bool privateChannel, [EnumeratorCancellation] CancellationToken token)
        {
            var cts = new CancellationTokenSource();
            // Stays empty unless the user is chatting with themselves, and is interpolated into
            // the chat filter below.
            var groupChatId = string.Empty;

            if (uid == cloudTask.Uid) // chat with self
                groupChatId = $"48:notes"; // Magic string, but that is how Microsoft does it. 

            // Cancelling the caller's token also cancels cts, and the registration is disposed
            // when the iterator finishes.
            using var createdSubscription = token.Register(() => cts.Cancel());
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token, cts.Token);

            // The chat id filter is carried inside the expand value text, so it is sent along with
            // the lastMessagePreview expansion. The second argument maps each chat to a nested
            // stream of its messages.
            IAsyncEnumerable<DetailsBackupMessage?> messages = _graphProvider.GetItemsAsync(
                _graphProvider.GetV1UserRequest(cloudTask.M365, uid).Chats.ToGetRequestInformation(
                    c => c.QueryParameters = new()
                    {
                        Expand = new string[] { $"lastMessagePreview&$filter=id eq '{groupChatId}'" }
                    }), (Chat chat) =>
                {
                    // Each chat's messages come from a separate paged request keyed by chat.Id and
                    // are converted one at a time.
                    return _graphProvider.GetItemsAsync(_graphProvider.GetV1UserRequest(cloudTask.M365, uid)
                            .Chats[chat.Id].Messages.ToGetRequestInformation(),
                        (ChatMessage message) => GenerateDetailsBackupMessageFromTeamsMessageAsync(cloudTask, uid,
                            message, privateChannel));
                });

            await foreach (var message in messages.WithCancellation(linkedCts.Token))
            {
                // A null means the converter logged and skipped that message.
                if (message != null)
                    yield return message;
            }
        }

        /// <summary>
        /// Returns null instead of throwing, so a forbidden chat or a malformed message drops only
        /// that item.
        /// </summary>
        private async Task<DetailsBackupMessage?> GenerateDetailsBackupMessageFromTeamsMessageAsync(
            ICloudTask cloudTask, string userId, ChatMessage message, bool privateChannel)
        {
            DetailsBackupMessage? result = null;

            try
            {
                string body;
                AggregateException? exception;

                if (message.DeletedDateTime != null)
                {
                    // The placeholder is built from the deletion time in Unix milliseconds, so one
                    // second after the epoch passes 1000. The real body is not fetched.
                    body = TeamsMessagesFeatureHelper.GenerateDeletedMessageContent(message.DeletedDateTime.Value.ToUnixTimeMilliseconds());
                    exception = null;
                }
                else
                {
                    (body, exception) = await TeamsFeatureHelper.PrepareMessageBodyAsync(this._graphProvider, cloudTask, message, _featureHelper, privateChannel);
                }

                // Missing created or modified times fall back to the default DateTimeOffset's
                // UtcDateTime instead of failing.
                var details = new EmailMessage { Id = message.Id, DateTimeSent = message.CreatedDateTime.GetValueOrDefault().UtcDateTime, LastModifiedTime = message.LastModifiedDateTime.GetValueOrDefault().UtcDateTime, HasAttachments = message.Attachments.Any(), Subject = message.Subject };

                // Body preparation can return partial errors. Only missing attachment previews are
                // logged here, and other inner exceptions go unreported.
                if (exception != null)
                    foreach (var item in exception.InnerExceptions)
                    {
                        if (item is PreviewAttachmentNotFoundException exc)
                        {
                            this._featureHelper.Logger.Warning(
                                "Failed to get attachments preview for message '{MessageId}', item: '{ItemId}'",
                                message.Id, exc.FailedItemId);
                        }
                    }
                        

                // Deleted messages are tagged DeletedInBackup, and all others use Default.
                var item_version = message.DeletedDateTime != null ? Office365ChangeType.DeletedInBackup : Office365ChangeType.Default;

                // Attachment information is built only when attachments exist, otherwise it is
                // null. Data copies the chat, reply-to and sender ids and the sender type, and
                // marks Graph as the source API.
                result = new
                    (
                            details,
                                item_version,
                                message.Attachments.Any() ?
                                    GetAttachmentInformationItems(message) : null,

                                Data: new()
                                {
                                    ChannelId = message.ChatId,
                                    Body = body,
                                    Subject = message.Subject,
                                    MessageId = message.Id,
                                    ParentMessageId = message.ReplyToId,
                                    SenderId = message.From?.User?.Id,
                                    SenderUserType = message.From?.User?.GetUserType(),
                                    ExternalApi = ExternalApiType.Graph
                                },
                                TeamsChatMessage: message
                        )
                {
                    TeamsChatMessage = message
                };

                ArgumentNullException.ThrowIfNull(message);

                // Uses the cloud task's own cancellation token rather than the enumerator's token.
                await FillUserDetails(result, message, cloudTask.CancellationSource.Token);
            }
            catch (ServiceException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                // A 403 from Graph is logged without the message id, and the message is skipped.
                this._featureHelper.Logger.Warning("Chat access forbidden [{ExMessage}]", ex.Message);

                result = null;
            }
            catch (Exception ex)
            {
                // All other types of exceptions are logged and the message is skipped
                this._featureHelper.Logger.Warning("Failed to prepare chat message '{MessageId}' [{ExMessage}]", message?.Id, ex.Message);
                result = null;
            }

            return result;
        }
    }
}

/*
 * Turns a user's Teams chats and single chat messages into DetailsBackupMessage records for
 * backup. GetChats loads the user's chat id list and a chat metadata map once. It then streams
 * chat threads in batches, matches each one to its metadata, renders its messages into a body and
 * fills in user details before yielding the record. CreateChatMessageBackupAsync builds one record
 * from a single message. Deleted messages get placeholder content and a Delete change type.
 * Failures for a chat or a message are logged and that item is skipped, so the rest of the backup
 * goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.DTO.Constants;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Tasks;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Features.Teams.Backup;

public partial class TeamsUserChatsBackupFeature : BackupFeatureBase, IBackupTask
{
    /// <summary>
    /// Yields records lazily, so the caller pulls one chat at a time while the batch enumeration
    /// keeps calling Graph.
    /// </summary>
    private async IAsyncEnumerable<DetailsBackupMessage> GetChats(string uid, IUserCloudTask cloudTask, bool privateChannel, 
        [EnumeratorCancellation] CancellationToken token = default)
    {
        var allChats = await TeamsChatsFeatureHelper.GetUserChatsListIdsAsync(_graphProvider, uid, _featureHelper, cancellationToken: token);

        // The metadata map is fetched once before the loop, so each thread costs one dictionary
        // lookup by id and not one request.
        var chatMetadatas = await TeamsChatsFeatureHelper.GetUserChatsListMetaDataAsync(_graphProvider, uid, _featureHelper, cancellationToken: token);

        await foreach (var chatMid in TeamsChatsFeatureHelper.GetChatThreadBatchAsync(_graphProvider, uid, allChats, Office365Constants.ExportMessagesBatchSize, cloudTask, privateChannel, _featureHelper, token))
        {
            chatMetadatas.TryGetValue(chatMid.Id!, out var chat);

            // A thread with no metadata entry for its id produces no record at all, because the
            // body and the ChannelId both come from that metadata.
            if (chat == null)
            {
                _featureHelper.Logger.Warning("Chat {ChatId} was not backed up due to missing metadata", chatMid.Id);
                continue;
            }

            chatMid.AdditionalData.TryGetValue(TeamsConstants.LastReadDateTime, out var lastReadDateTime);
            // Content starts as null so that a missing attachment preview still yields the chat,
            // only with a null Body. Any other exception skips the chat entirely.
            string? content = null;

            try
            {
                var output = await TeamsChatsFeatureHelper.PrepareChatMessagesBodyAsync(chat, _mediaBackupFeature.GraphMediaProcessor, chatMid, uid, privateChannel,
                    _featureHelper, token, AttachmentExportOption.Html);
                content = output.chatMessagesJson;
            }
            catch (PreviewAttachmentNotFoundException previewEx)
            {
                _featureHelper.Logger.Warning("Failed to get attachments preview for chat '{ChatId}', item: '{ItemId}'", chat.Id, previewEx.FailedItemId);
            }
            catch (Exception ex)
            {
                _featureHelper.Logger.Error(ex, "{Caller} Failed to generate chat messages for chat '{ChatId}' {ExMessage}. Skipping...",
                    nameof(TeamsUserChatsBackupFeature) + "." + nameof(BackupAsync), chat.Id, ex.Message);
                continue;
            }

            // Every chat record gets HasAttachments true and Subject "Chat" whatever it holds. The
            // thread's CreatedDateTime must be set, because the line reads .Value outside the try
            // block.
            DetailsBackupMessage email = new(new()
                {
                    Id = chatMid.Id,
                    DateTimeSent = chatMid.CreatedDateTime!.Value.UtcDateTime,
                    HasAttachments = true,
                    Subject = "Chat"
                }, Office365ChangeType.Create, null, null, null, null, null, new TeamsEmail()
                {
                    ChannelId = chat.Id,
                    Body = content,
                    MessageId = chatMid.Id,
                    MentionsOrAttachmentIds = chat.ChatId,
                    ItemType = "Chat",
                    ExternalApi = ExternalApiType.Graph,
                    SenderId = chatMid.From?.User?.Id,
                    Actions = chatMid.Actions?.OfType<TeamworkActionBase>().ToList()
                },
                lastReadDateTime as DateTimeOffset?,
                _serializer.Serialize(chatMid));
            // The chat and thread objects are attached to the record as well as the serialized
            // thread, so FillUserDetails and later steps can read them directly.
            email.TeamsChat = chat;
            email.TeamsChatMessage = chatMid;

            // User details use the cloud task's own cancellation token and not the enumerator's
            // token.
            await FillUserDetails(email, chatMid, cloudTask.CancellationSource.Token);

            yield return email;
        }
    }

    /// <summary>
    /// Returns null instead of throwing on any failure, so callers must filter out null results.
    /// </summary>
    private async Task<DetailsBackupMessage?> CreateChatMessageBackupAsync(ChatMessage message, ICloudTask cloudTask, bool privateChannel)
    {
        try
        {
            string content;
            AggregateException? exceptions;

            // A deleted message gets placeholder content built from its deletion time in Unix
            // milliseconds, and its body is never fetched.
            if (message.DeletedDateTime.HasValue)
            {
                content = TeamsMessagesFeatureHelper.GenerateDeletedMessageContent(message.DeletedDateTime.Value.ToUnixTimeMilliseconds());
                exceptions = null;
            }
            else
            {
                (content, exceptions) = await TeamsFeatureHelper.PrepareMessageBodyAsync(_graphProvider, cloudTask, message, _featureHelper, privateChannel, default);
            }

            var emailMessage = new EmailMessage
            {
                Id = message.Id,
                DateTimeSent = message.CreatedDateTime.GetValueOrDefault().UtcDateTime,
                LastModifiedTime = message.LastModifiedDateTime.GetValueOrDefault().UtcDateTime,
                HasAttachments = message.Attachments.Any(),
                Subject = message.Subject
            };

            // Only the preview-not-found failures gathered while building the body are logged.
            // Other inner exceptions in the aggregate are not logged and still let the record be
            // built.
            if (exceptions != null)
            {
                foreach (var innerException in exceptions.InnerExceptions)
                {
                    if (innerException is PreviewAttachmentNotFoundException previewEx)
                    {
                        _featureHelper.Logger.Warning("Failed to get attachments preview for message '{MessageId}', item: '{ItemId}'", message.Id, previewEx.FailedItemId);
                    }
                }
            }

            // The same deletion check picks the change type, so a deleted message is recorded as
            // Delete with its placeholder body.
            var changeType = message.DeletedDateTime.HasValue ? Office365ChangeType.Delete : Office365ChangeType.Create;
            // With no attachments the attachment list stays null and is not an empty list.
            var attachments = message.Attachments.Any() ? GetAttachmentInformationItems(message) : null;

            var teamsEmail = new TeamsEmail
            {
                ChannelId = message.ChatId,
                Body = content,
                Subject = message.Subject,
                MessageId = message.Id,
                ParentMessageId = message.ReplyToId,
                SenderId = message.From?.User?.Id,
                SenderUserType = message.From?.User?.GetUserType(),
                ExternalApi = ExternalApiType.Graph
            };

            DetailsBackupMessage details = new(emailMessage, changeType, attachments, null, null, null, null, teamsEmail, null, message);
            details.TeamsChatMessage = message;

            ArgumentNullException.ThrowIfNull(message);
            await FillUserDetails(details, message, cloudTask.CancellationSource.Token);

            return details;
        }
        catch (ServiceException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
        {
            _featureHelper.Logger.Warning("Chat access forbidden [{ExMessage}]", ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            // Every other failure is logged as an error with the message id and also returns null.
            _featureHelper.Logger.Error(ex, "Failed to create chat message backup for message '{MessageId}' {ExMessage}", message?.Id, ex.Message);
            return null;
        }
    }
}

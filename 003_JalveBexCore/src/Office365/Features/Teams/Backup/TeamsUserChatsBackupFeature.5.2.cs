/*
 * Reads a user's Teams chats and chat messages from Microsoft Graph one page at a time and streams
 * them as async sequences. The chat listing keeps only one-on-one and group chats. The message
 * listing keeps only regular messages, converts each through ToDetailsBackupMessageAsync and drops
 * any that convert to null. The helpers fill sender fields on a TeamsMessage, match a result to a
 * Teams email, and attach a change action plus the latest protected object's ids to a message.
 */
using Akka.Actor;
using JalveBex.Core.Cloud.Services.Protection;
using JalveBex.Core.Data;
using JalveBex.Core.Data.Constant;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.FileSystem;
using JalveBex.Core.Infrastructure.Http.Retry;
using JalveBex.Core.Infrastructure.IoC.Strategies;
using JalveBex.Core.Infrastructure.MailKit.Extensions;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Extensions;
using JalveBex.Core.Office365.Factories;
using JalveBex.Core.Office365.Helpers.Graph;
using JalveBex.Core.Office365.Integrations.Graph;
using JalveBex.Core.Tasks;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Serilog;
using Serilog.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Versioning;
using JalveBex.Core.Infrastructure.Extensions;

namespace JalveBex.Core.Office365.Features.Teams.Backup;

public partial class TeamsUserChatsBackupFeature : BackupFeatureBase, IBackupTask
{
    /// <summary>
    /// Each Graph page is requested only when enumeration reaches it, so a caller that stops early
    /// causes no further page requests.
    /// </summary>
    public async IAsyncEnumerable<Chat> GetUserChatsNoStorageAsync(string userId,
        [EnumeratorCancellation] CancellationToken token = default)
    {
        var chats = await _graphProvider.GraphClient.Users[userId]
            .Chats
            .Request()
            .GetAsync(token);

        foreach (var chat in chats)
        {
            // The negated property pattern also matches a null chat, so null entries are skipped
            // along with every chat type other than one-on-one and group.
            if (chat is not
                { ChatType: ChatType.Oneonone or ChatType.Group })
            {
                continue;
            }

            yield return chat;
        }

        // Follows NextPageRequest until Graph reports no further page. The first page was iterated
        // directly above, so later pages are read through CurrentPage.
        while (chats.NextPageRequest is not null)
        {
            chats = await chats.NextPageRequest.GetAsync(token);

            foreach (var chat in chats.CurrentPage)
            {
                if (chat is not
                    { ChatType: ChatType.Oneonone or ChatType.Group })
                {
                    continue;
                }

                yield return chat;
            }
        }
    }


    /// <summary>
    /// Uses the GetAllMessages endpoint, which covers all of the user's chats in one paged query.
    /// cloudTask and privateChannel are only passed through to the conversion.
    /// </summary>
    public async IAsyncEnumerable<DetailsBackupMessage> GetAllUserChatMessages(
        string uid, [EnumeratorCancellation] CancellationToken token, IUserCloudTask cloudTask, bool privateChannel)
    {
        var chats = await _graphProvider.GraphClient.Users[uid]
            .Chats
            .GetAllMessages()
            .Request()
            .GetAsync(token);

        // Only ChatMessageType.Message passes this filter, so system event messages are never
        // converted.
        foreach (var chat in chats.Where(x => x.MessageType == ChatMessageType.Message))
        {
            var detailsBackupMessage = await ToDetailsBackupMessageAsync(cloudTask, chat, privateChannel);

            if (detailsBackupMessage is null)
            {
                continue;
            }

            yield return detailsBackupMessage;
        }

        while (chats.NextPageRequest is not null)
        {
            chats = await chats.NextPageRequest.GetAsync(token);

            // The filtered page is materialized before the awaited conversions run over it.
            var chatsPage =
                chats.CurrentPage.Where(x => x.MessageType == ChatMessageType.Message)
                    .ToList();


            foreach (var chat in chatsPage)
            {
                var detailsBackupMessage = await ToDetailsBackupMessageAsync(cloudTask, chat, privateChannel);

                if (detailsBackupMessage is null)
                {
                    continue;
                }

                yield return detailsBackupMessage;
            }
        }
    }

    private async Task FillSenderAsync(TeamsMessage teamsMessage, ResultBackupMessage message, string uid,
        bool isRemote)
    {
        // A remote sender returns before the uid null check, so a null uid is allowed only when
        // isRemote is true.
        if (isRemote)
        {
            teamsMessage.From = "Remote user";
            teamsMessage.Initials = "RU";
            return;
        }

        ArgumentNullException.ThrowIfNull(uid);

        // The lookup uses the token from taskDetails, since this method has no token parameter.
        var user = await GetUserAsync(uid, taskDetails.CancellationSource.Token);

        if (user is not null)
        {
            teamsMessage.Initials = GetInitials(user);
            // From becomes the display name followed by the mail in parentheses. If Mail is null,
            // the parentheses are left empty.
            teamsMessage.From = user.DisplayName + " (" + user.Mail + ")";
        }
        else
        {
            // If both the user lookup and TeamsEmail are null, Initials and From end up null.
            teamsMessage.Initials = message.TeamsEmail?.Initials;
            teamsMessage.From = message.TeamsEmail?.DisplayName;
        }
    }

    private static bool TeamsResultSelector(ResultBackupMessage x, TeamsEmail teamsEmail)
    {
        // Both the message id and the chat id must match. A result without a TeamsChatMessage
        // matches only an email whose MessageId and ChannelId are both null.
        return x.TeamsChatMessage?.Id == teamsEmail.MessageId &&
               x.TeamsChatMessage?.ChatId == teamsEmail.ChannelId;
    }
    


    private async Task<DetailsBackupMessage> DecorateChatWithActionFlow(FeatureHelper featureHelper,
        DetailsBackupMessage message, ICloudTask cloudTask)
    {
        // Messages rejected by ShouldProcess for their stored exception are returned unchanged,
        // with no lookup.
        if (!ShouldProcess(message.Exception))
        {
            return message;
        }

        var id = message.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing id");


        featureHelper.Logger.Verbose("Start decorate message {ExternalSourceId}", id);
        // A Delete becomes Delete | UnlinkSubItem, and any other action becomes Update |
        // UnlinkSubItem.
        var action = message.Action == Office365ChangeType.Delete
            ? Office365ChangeType.Delete | Office365ChangeType.UnlinkSubItem
            : Office365ChangeType.Update | Office365ChangeType.UnlinkSubItem;
        try
        {
            var objectsByExternalId = await _restService.GetProtectedObjectsByExternalIdAsync(
                id,
                cloudTask.CancellationSource.Token);

            // When several protected objects share the external id, the last one supplies Guid and
            // ParentGuid. If the list is empty, both stay null.
            var lastKoDetailsProtectedObject = objectsByExternalId.LastOrDefault();
            
            var originalId = lastKoDetailsProtectedObject?.Guid;
            var parentGuid = lastKoDetailsProtectedObject?.ParentGuid;


            featureHelper.Logger.Verbose(
                "Finish Decorate message {ExternalSourceId} - {Action}",
                id, action);

            // On success, attachment information is passed as null, while the error path below
            // keeps it.
            return new DetailsBackupMessage(
                message.EmailMessage,
                action,
                null,
                originalId,
                null,
                message.MessageCalendarMethod,
                message.Exception,
                message.TeamsEmail,
                parentGuid,
                message.TeamsChatMessage);
        }
        catch (Exception ex)
        {
            // Exceptions that must stop the task are rethrown. Any other exception is logged and
            // recorded against the message id.
            if (TaskStateHandler.ShouldInterruptTask(ex))
            {
                throw;
            }

            featureHelper.Logger.ErrorWithSource(ex, "has thrown an exception", nameof(TeamsChannelMessageBackupFeature),
                nameof(DecorateChatWithActionFlow));
            featureHelper.ErrorHandler.SetError(id, ex);
            
            // On failure, the result carries action -1 and the caught exception, drops TeamsEmail
            // and both ids, and keeps the attachments and the chat message.
            return new DetailsBackupMessage(
                message.EmailMessage,
                (Office365ChangeType)(-1),
                message.AttachmentsInformation,
                null,
                null,
                message.MessageCalendarMethod,
                ex,
                null,
                null,
                message.TeamsChatMessage);
        }
    }
}

/*
 * Streams Teams channel messages and their replies from Microsoft Graph as backup items. It uses
 * the channel delta query, so a stored delta token resumes from the last sync.
 * GetTeamsChannelMessageHierarchyAsync pages through the delta results. For each top-level message
 * it first yields that message's replies, collected by GetChatMessageReplyItemsAsync, and then the
 * message itself. After each page it stores the new token in SynchronizationTokens under a key
 * built per channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using JalveBex.Core.Tasks;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Features.Teams.Backup;

public partial class TeamsChannelMessageBackupFeature : BackupFeatureBase, IBackupTask
{
    public async IAsyncEnumerable<DetailsBackupMessage> GetTeamsChannelMessageHierarchyAsync(string teamGuid, string channelGuid, 
        ICloudTask cloudTask, bool privateChannel, SynchronizationToken synchronizationToken, [EnumeratorCancellation] CancellationToken token = default)
    {
        List<Option> options = new();
        // A $deltatoken is added only when the token is set; without one the delta query starts a
        // full enumeration of the channel.
        if (synchronizationToken is { IsSet: true })
        {
            var syncToken = synchronizationToken.DeltaToken;
            options.Add(new QueryOption("$deltatoken", syncToken));
        }

        var collectionPage = await _graphProvider.GraphClient
            .Teams[teamGuid]
            .Channels[channelGuid]
            .Messages
            .Delta()
            .Request(options)
            .Top(_graphApiTop)
            .GetAsync(token);

        while (!token.IsCancellationRequested)
        {
            // Only entries of type Message are backed up; other chat message types in the page are
            // skipped.
            foreach (var teamsChatMessage in collectionPage.Where(x => x.MessageType == ChatMessageType.Message))
            {
                var teamsChatMessageReplies = GetChatMessageReplyItemsAsync(teamGuid, channelGuid, teamsChatMessage.Id, cloudTask, privateChannel, token);
                await foreach (var replyItem in teamsChatMessageReplies)
                {
                    yield return replyItem;
                }

                // The parent is yielded only after all of its replies have been yielded.
                yield return await ToDetailsBackupMessageAsync(teamsChatMessage, cloudTask, channelGuid, privateChannel);
            }

            //Always save the sync token if possible
            //We do this here in the case that the store output has an error during processing, we can pick back up at the last successfully processed batch
            if (SynchronizationTokenHelper.TrySetToken(collectionPage, out var newSynchronizationToken))
                SynchronizationTokens[OptionalPropertiesNames.LocalSynchronizationToken + channelGuid] = newSynchronizationToken;

            // Paging ends when Graph gives no next-page link or returns an empty page.
            // Cancellation ends the loop at its next check without throwing.
            if (collectionPage?.NextPageRequest is null || collectionPage.Count <= 0)
                break;

            collectionPage = await collectionPage.NextPageRequest.GetAsync(token);
        }
    }

    private async IAsyncEnumerable<DetailsBackupMessage> GetChatMessageReplyItemsAsync(string teamId, string channelId, string messageId, 
        ICloudTask cloudTask, bool privateChannel, [EnumeratorCancellation] CancellationToken token)
    {
        var chatMessageAction = _graphProvider.GraphClient.Teams[teamId].Channels[channelId].Messages[messageId].Replies.Request().Top(_graphApiTop);
        // A conversion task starts for each reply as its page arrives. All of them are awaited
        // together after the last page.
        var replies = new List<Task<DetailsBackupMessage>>();
        try
        {
            while (true)
            {
                var collectionPage = await (chatMessageAction).GetAsync(token);

                foreach (var chatMessage in collectionPage.CurrentPage)
                    replies.Add(ToDetailsBackupMessageAsync(chatMessage, cloudTask, channelId, privateChannel));

                if (collectionPage.NextPageRequest is not null)
                    chatMessageAction = collectionPage.NextPageRequest;
                else
                {
                    await Task.WhenAll(replies);
                    break;
                }
            }
        }
        catch (Exception e)
        {
            // Any failure while paging or converting is logged and not rethrown, so the caller
            // still goes on to yield the parent message.
            _featureHelper.Logger.Warning("There was a problem retrieving replies for message: {MessageId} from channel: {ChannelId} in teams: {TeamId}. Message received: {ExMessage}", messageId, channelId, teamId, e.Message);
        }

        // Results are yielded in the order the pages listed the replies.
        foreach (var reply in replies)
        {
            yield return reply.Result;
        }
    }
}

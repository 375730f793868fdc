/*
 * Streams a Teams channel's messages for backup as DetailsBackupMessage items, reading the
 * channel's Microsoft Graph delta feed page by page. Only top-level entries of the Message type
 * are kept. For each kept message, its replies are converted and yielded first, then the message
 * itself. As each further page is fetched, any synchronization token it carries is stored in the
 * shared SynchronizationTokens dictionary, keyed by LocalSynchronizationToken plus the channel id.
 * A failure while reading replies is logged as a warning and does not stop the outer message
 * stream.
 */
#region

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
using static JalveBex.Core.Office365.DTO.OptionalPropertiesNames;

#endregion

namespace JalveBex.Core.Office365.Features.Teams.Backup;

public partial class TeamsChannelMessageBackupFeature : BackupFeatureBase, IBackupTask {
    private async IAsyncEnumerable<DetailsBackupMessage> GetMessagesAsync( string teamGuid,
                                                                            string            channelGuid,
                                                                            ICloudTask        cloudTask,
                                                                            bool              privateChannel,
                                                                            SynchronizationToken synchronizationToken,
                                                                            [EnumeratorCancellation] CancellationToken token ) {
        var options = new List<Option>();

        // Only a set token adds the $deltatoken option. A null token, or one whose IsSet is false,
        // sends the delta request with no options.
        if ( synchronizationToken is {IsSet: true} ) {
            var deltaToken = synchronizationToken.DeltaToken;

            options.Add( new QueryOption( "$deltatoken", deltaToken ) );
        }

        var teamsChannelMessagesCollectionPage = await _graphProvider.GraphClient.Teams[teamGuid].Channels[channelGuid].Messages.Delta()
                                                                    .Request( options ).Top( _graphApiTop ).GetAsync( token );

        do {
            // Entries whose MessageType is anything other than Message are skipped. Replies are
            // fetched only for the entries kept here.
            var teamsMessages = teamsChannelMessagesCollectionPage.Where( x => x.MessageType == ChatMessageType.Message );

            foreach ( var message in teamsMessages ) {
                await foreach ( var detailsBackupMessage in
                    GetChatMessageReplyItemsAsync( teamGuid, channelGuid, message.Id, cloudTask, privateChannel, token ) ) {
                    yield return detailsBackupMessage;
                }

                // The parent is converted and awaited only after all of its replies have been
                // yielded, so each reply comes before its message.
                yield return await ToDetailsBackupMessageAsync( message, cloudTask, channelGuid, privateChannel );
            }

            // Paging goes on only when there is a next request and the current page is non-empty.
            // An empty page ends the stream even if it has a next link.
            if ( teamsChannelMessagesCollectionPage?.NextPageRequest is not null &&
                teamsChannelMessagesCollectionPage.Count > 0 ) {
                teamsChannelMessagesCollectionPage = await teamsChannelMessagesCollectionPage.NextPageRequest.GetAsync( token );

                // The token is read from the page just fetched, so the stored entry tracks the
                // latest page. A page that yields no token leaves the previous entry in place.
                if ( SynchronizationTokenHelper.TrySetToken( teamsChannelMessagesCollectionPage,
                                                             out var pageSynchronizationToken ) ) {
                    SynchronizationTokens[LocalSynchronizationToken + channelGuid] = pageSynchronizationToken;
                }

                // In a do-while, continue jumps to the cancellation test. If cancellation has been
                // requested, the page just fetched is never processed and the enumeration ends.
                continue;
            }

            yield break;
        } while ( !token.IsCancellationRequested );
    }

    private async IAsyncEnumerable<DetailsBackupMessage> GetChatMessageReplyItemsAsync( string teamId,
                                                                                        string    channelId,
                                                                                        string    messageId,
                                                                                        ICloudTask cloudTask,
                                                                                        bool       privateChannel,
                                                                                        [EnumeratorCancellation]
                                                                                        CancellationToken token ) {
        var chatMessageRepliesCollectionRequest = _graphProvider.GraphClient.Teams[teamId].Channels[channelId]
                                                                .Messages[messageId].Replies.Request().Top( _graphApiTop );

        // One conversion task is started per reply without awaiting it. Tasks from all reply pages
        // pile up in this list until the last page is reached.
        var messageTasks = new List<Task<DetailsBackupMessage>>();

        try {
            do {
                var chatMessageRepliesCollectionPage =
                    await chatMessageRepliesCollectionRequest.GetAsync( token );

                foreach ( var teamsChatMessage in chatMessageRepliesCollectionPage.CurrentPage ) {
                    messageTasks.Add( ToDetailsBackupMessageAsync( teamsChatMessage, cloudTask, channelId, privateChannel ) );
                }

                if ( chatMessageRepliesCollectionPage.NextPageRequest is not null ) {
                    chatMessageRepliesCollectionRequest = chatMessageRepliesCollectionPage.NextPageRequest;

                    continue;
                }

                // This line is reached only once there is no next page, so every reply conversion
                // is awaited together here.
                await Task.WhenAll( messageTasks );

                break;
            } while ( true );
        }
        catch ( Exception exception ) {
            // Any exception is caught and logged, whether from a page request or from a conversion
            // surfaced by WhenAll. The method then carries on to yield what it collected.
            _featureHelper.Logger.Warning(
                                           "There was a problem retrieving replies for message: {MessageId} from channel: {ChannelId} in teams: {TeamId}. Message received: {ExMessage}",
                                           messageId, channelId, teamId, exception.Message );
        }

        // Results come out in the order the replies were read, across all pages.
        foreach ( var messageTask in messageTasks ) {
            yield return messageTask.Result;
        }
    }
}

/*
 * Builds the preview text for one Teams channel message and, on the protected-API path, also
 * returns the chat id of the fetched message. Without protected-API support it reuses the Graph
 * message body when present, otherwise it loads the message through EWS and converts it to a
 * preview. With support it fetches the message or reply from Graph and passes it to the Teams
 * helper. Item-not-found failures produce a deleted-message placeholder, and other exceptions are
 * logged and produce an empty preview instead of propagating.
 */
using Akka.Actor;
using JalveBex.Core.Cloud;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Teams.Backup
{
    public partial class TeamsChannelMessageBackupFeature : BackupFeatureBase, IBackupTask
    {
        /// <summary>
        /// Returns (preview, chat id); the chat id is null on every path except a successful Graph
        /// fetch under protected-API support.
        /// </summary>
        private async Task<(string, string)> PrepareMessagePreview(
            bool teamsProtectedApiSupported,
            TeamsEmail teamsEmail,
            ChatMessage teamsChatMessage,
            IEWSProvider ewsProvider,
            bool privateChannel,
            ICloudTask cloudTask)
        {
            try
            {
                if (!teamsProtectedApiSupported)
                {
                    // A non-empty body on the already loaded message is used as the preview
                    // directly, avoiding an EWS round trip; a null message or empty body falls
                    // through to the EWS lookup.
                    if (teamsChatMessage != null && !string.IsNullOrEmpty(teamsChatMessage.Body.Content))
                    {
                        return new (teamsChatMessage.Body.Content, null);
                    }

                    // The throttling callback is passed only when a parallel runner exists, so the
                    // runner is told about EWS throttling delays; otherwise EWS gets null.
                    var messageContent = await ewsProvider.GetMessageValueAsync(
                        teamsEmail.MessageId,
                        _saveFilesToFileSystemParallelRunner == null
                            ? null
                            : new Action<TimeSpan>(_saveFilesToFileSystemParallelRunner.OnThrottling),
                        cloudTask.CancellationSource.Token);

                    var previewMessageContent = await TeamsFeatureHelper.PrepareMessagePreviewAsync(
                        messageContent, cloudTask.CancellationSource.Token);

                    return new (previewMessageContent, null);
                }
                else
                {
                    // A null ParentMessageId marks a top-level channel message; otherwise
                    // MessageId is a reply and must be read from the parent's Replies collection.
                    var chatMessage = teamsEmail.ParentMessageId == null
                                        ? await _graphProvider.GraphClient.Teams[teamsEmail.TeamId]
                                                                           .Channels[teamsEmail.ChannelId]
                                                                           .Messages[teamsEmail.MessageId]
                                                                           .Request()
                                                                           .GetAsync(cloudTask.CancellationSource.Token)
                                        : await _graphProvider.GraphClient.Teams[teamsEmail.TeamId]
                                                                          .Channels[teamsEmail.ChannelId]
                                                                          .Messages[teamsEmail.ParentMessageId]
                                                                          .Replies[teamsEmail.MessageId]
                                                                          .Request()
                                                                          .GetAsync(cloudTask.CancellationSource.Token);

                    // Only the preview text is kept; the second value returned by the helper is
                    // not used here.
                    var (previewMessageContent, ms) = await TeamsFeatureHelper.PrepareMessagePreviewAsync(_graphProvider, cloudTask,
                                                                                                          chatMessage,
                                                                                                          _featureHelper, privateChannel,
                                                                                                          cloudTask.CancellationSource.Token);

                    // The chat id comes from the Graph message, so it is only available on this
                    // path.
                    return new(previewMessageContent, chatMessage.ChatId);
                }
            }
            catch (ServiceException sx) when (sx.Error.Code == "NotFound" || sx.Error.Code == "BadGateway")
            {
                _featureHelper.Logger.Warning($"'{ProtectedObjectType.TeamsChannelMessage}' '{teamsEmail.MessageId}', action 'add_to_preview', status " +
                   $"'{Office365ChangeType.None}', The specified object was not found in the store");

                // The deleted-message placeholder replaces the content so the preview entry is
                // still written.
                return new(TeamsMessagesFeatureHelper.GenerateDeletedMessagePreviewContent(0), null);
            }
            catch (Microsoft.Exchange.WebServices.Data.ServiceResponseException ex) when (ex.ErrorCode == Microsoft.Exchange.WebServices.Data.ServiceError.ErrorItemNotFound)
            {
                _featureHelper.Logger.Warning($"'{ProtectedObjectType.TeamsChannelMessage}' '{teamsEmail.MessageId}', action 'add_to_preview', status " +
                    $"'{Office365ChangeType.None}', The specified object was not found in the store");

                return new(TeamsMessagesFeatureHelper.GenerateDeletedMessagePreviewContent(0), null);
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the team, channel, parent and message ids to
                // locate the item.
                _featureHelper.Logger.Warning($"Generate message preview has thrown an exception by Teams: {teamsEmail.TeamId} chanel: {teamsEmail.ChannelId}, " +
                    $"messages: {teamsEmail.ParentMessageId}, replies: {teamsEmail.MessageId}. Message: {ex.Message}");

                // An empty string rather than null is returned, so callers still receive a string
                // preview.
                return new("", null);
            }
        }
    }
}

/*
 * Builds the preview text for a backed-up Teams channel message and, when it comes from Microsoft
 * Graph, the chat id of that message. It tries up to three sources in order: the Graph channel
 * message or reply when the protected API is supported, then the body of an already loaded chat
 * message, then the raw message fetched through the legacy EWS provider. A message that cannot be
 * found becomes a deleted-message placeholder, and any other failure is logged and yields an empty
 * preview.
 */
using System;
using System.Threading.Tasks;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.AppSettings;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Streams;
using JalveBex.Core.Infrastructure.Streams.DTO;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Helpers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Tasks;
using JalveBex.Core.Transfers.DTO;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;

// ReSharper disable TemplateIsNotCompileTimeConstantProblem

namespace JalveBex.Core.Office365.Features.Teams.Backup;

public partial class TeamsChannelMessageBackupFeature : BackupFeatureBase, IBackupTask
{
    /// <summary>
    /// The second tuple element is non-null only on the Graph path; every other return pairs the
    /// preview with null.
    /// </summary>
    private async Task<(string value, string parentChatId)> GeneratePreviewContentAsync(
        bool teamsProtectedApiSupported, ChatMessage teamsChatMessage,
        IEWSProviderLegacy ewsProviderLegacy, TeamsEmail teamsEmail, ICloudTask cloudTask,
        bool privateChannel)
    {
        try
        {
            if (teamsProtectedApiSupported)
            {
                ChatMessage chatMessage;

                // A null ParentMessageId marks a top-level post, while a reply must be requested
                // under its parent message's Replies collection.
                if (teamsEmail.ParentMessageId == null)
                    chatMessage = await _graphProvider.GraphClient.Teams[teamsEmail.TeamId].Channels[teamsEmail.ChannelId]
                        .Messages[teamsEmail.MessageId].Request().GetAsync(cloudTask.CancellationSource.Token);
                else
                    chatMessage = await _graphProvider.GraphClient.Teams[teamsEmail.TeamId].Channels[teamsEmail.ChannelId]
                        .Messages[teamsEmail.ParentMessageId].Replies[teamsEmail.MessageId].Request().GetAsync(cloudTask.CancellationSource.Token);

                var messagePreview = await TeamsFeatureHelper.PrepareMessagePreviewAsync(_graphProvider, cloudTask, chatMessage, _featureHelper, privateChannel, cloudTask.CancellationSource.Token);

                // Only the first item of the helper's result is used as the preview text.
                return (messagePreview.Item1, chatMessage.ChatId);
            }

            // A missing or empty body does not return an empty preview but falls through to the
            // EWS fetch.
            if (teamsChatMessage != null && !string.IsNullOrEmpty(teamsChatMessage.Body.Content))
                return (teamsChatMessage.Body.Content, null);

            // The throttling callback is passed only when the parallel runner exists, so EWS
            // throttle delays reach that runner.
            var messageBytes = await ewsProviderLegacy.GetMessageValueAsync(teamsEmail.MessageId,
                _saveFilesToFileSystemParallelRunner == null ? null : new Action<TimeSpan>(_saveFilesToFileSystemParallelRunner.OnThrottling),
                cloudTask.CancellationSource.Token);
            return (await TeamsFeatureHelper.PrepareMessagePreviewAsync(messageBytes, cloudTask.CancellationSource.Token), null);
        }
        catch (ServiceException ex) when (ex.Error.Code == "NotFound" || ex.Error.Code == "BadGateway")
        {
            _featureHelper.Logger.Warning(
                $"'{ProtectedObjectType.TeamsMessage}' '{teamsEmail.MessageId}', action 'add_to_preview', status " +
                $"'{Office365ChangeType.None}', The specified object was not found in the store");
            // Graph NotFound and BadGateway responses are both treated as a deleted message.
            return (TeamsMessagesFeatureHelper.GenerateDeletedMessagePreviewContent(0), null);
        }
        catch (ServiceResponseException ewsEx)
        when (ewsEx.ErrorCode == ServiceError.ErrorItemNotFound)
        {
            _featureHelper.Logger.Warning(
                $"'{ProtectedObjectType.TeamsMessage}' '{teamsEmail.MessageId}', action 'add_to_preview', status " +
                $"'{Office365ChangeType.None}', The specified object was not found in the store");
            return (TeamsMessagesFeatureHelper.GenerateDeletedMessagePreviewContent(0), null);
        }
        catch (Exception ex)
        {
            _featureHelper.Logger.Warning($"Generate message preview has thrown an exception by Teams: {teamsEmail.TeamId} chanel: {teamsEmail.ChannelId}, " +
                $"messages: {teamsEmail.ParentMessageId}, replies: {teamsEmail.MessageId}. Message: {ex.Message}");
            // The exception is not rethrown, so the caller gets an empty preview and a null chat
            // id.
            return ("", null);
        }
    }
}

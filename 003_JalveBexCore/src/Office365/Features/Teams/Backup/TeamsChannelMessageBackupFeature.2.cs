/*
 * Backs up a Teams channel's messages from the Exchange mailbox folder where they are stored, and
 * keeps a short preview of the latest messages up to date. BackupMessagesViaExchangeAsync finds
 * the folder, restores its container, and loads the unprotected items and the sync token. It then
 * runs passes that fetch changes, decorate them, write them to the file system and send a preview.
 * Passes repeat while items stay unprotected and retries remain. The preview comes from
 * PrepareMessagesForPreview, whose bodies come from PrepareMessageBody, merged with the stored
 * preview in GetUpToDateTeamsMessages and written through the REST service. Tokens gathered along
 * the way are sent in a finally block.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Data.Repository.ProtectedObjects.Implementation;
using JalveBex.Core.Office365.Data.Repository.ProtectedObjects.Interfaces;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extensions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Tasks;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static JalveBex.Core.Office365.Constants.Constants;
using static JalveBex.Core.Office365.Features.Teams.Constants.TeamsConstants;

namespace JalveBex.Core.Office365.Features.Teams.Backup
{
    public partial class TeamsChannelMessageBackupFeature : BackupFeatureBase, IBackupTask
    {
        private async Task BackupMessagesViaExchangeAsync(ITeamsCloudTask cloudTask, IEWSProviderLegacy ewsProviderLegacy, string mailbox, ProtectedObjectDetails channel, bool teamsProtectedApiSupported = false, bool privateChannel = false)
        {
            // Holds sync tokens keyed by container, filled during the passes and sent from the
            // finally block, so tokens from finished passes are kept even when a later step
            // throws.
            var processedSynchronizationTokens = new Dictionary<string, SynchronizationToken>();
            // The runner is created for each call and stored in the field; its OnThrottling
            // callback is passed to every EWS call below, and it is built with
            // MessagePreviewCount.
            _saveFilesToFileSystemParallelRunner = new ParallelRunner<DetailsBackupMessage, StageBackupMessage>(_featureHelper.Logger, MessagePreviewCount);

            try
            {
                // A TeamsFolderNotFoundException thrown anywhere in this try block ends the method
                // with a warning instead of an error, and the finally block still runs.
                var teamsDataFolder = await ewsProviderLegacy.GetTeamsMessagesDataFolderAsync(mailbox, _saveFilesToFileSystemParallelRunner.OnThrottling, cloudTask.CancellationSource.Token);
                // The container is restored under the fixed name "teamsMessages" and keyed by the
                // folder's unique id, which also forms the local sync token key below.
                var teamsMessagesContainer = await _featureHelper.RestoreContainerAsync(
                    cloudTask,
                    channel,
                    "teamsMessages",
                    ProtectedObjectType.TeamsMessagesContainer,
                    teamsDataFolder.Id.UniqueId);

                var unprotectedItems = await LoadUnprotectedObjectsAsync(_featureHelper);
                // Copied into a local dictionary because each pass replaces it with only the items
                // that pass left unprotected.
                var localUnprotectedItems = unprotectedItems.ToDictionary(unprotectedItem => unprotectedItem.Key, unprotectedItem => unprotectedItem.Value);
                // A forced full backup starts from an empty token set, so synchronization begins
                // from scratch instead of from the last stored state.
                var synchronizationTokens = cloudTask.Options.ForceFullBackup ? new Dictionary<string, SynchronizationToken>() : LoadSynchronizationTokens(cloudTask, _featureHelper, new[] { teamsMessagesContainer });

                var localSynchronizationToken = GetSynchronizationToken(synchronizationTokens, LocalSynchronizationStateKey(teamsDataFolder.Id.UniqueId));

                var listProtectedObjects = await _featureHelper.GetSynchronizedContainersAsync(teamsMessagesContainer, ProtectedObjectType.TeamsMessagesContainer, cancellationToken: cloudTask.CancellationSource.Token).ToListAsync();
                // Single throws if the synchronized container query returns no container or more
                // than one, and that exception is not caught here.
                var messageContainer = listProtectedObjects.Single();

                // Progress counts the whole channel as one item, however many messages it holds.
                _featureHelper.SetProgress(cloudTask, itemsCount: 1);
                var retryNr = 0;
                var messagesToPreparePreview = new List<ResultBackupMessage>();
                // The body always runs once. It repeats only while retryNr is at most
                // Configuration.Retries and items stay unprotected. With Retries = 2 there are at
                // most three passes: retryNr 0, 1 and 2.
                do
                {
                    if (retryNr > 0)
                    {
                        _featureHelper.Logger.Information("Processing failed objects #{RetryNr}", retryNr);
                    }

                    // A full backup streams changes in chunks of MessagePreviewCount and decorates
                    // and writes each chunk as it arrives. The incremental path below gathers all
                    // changes before one decorate-and-write call.
                    if (cloudTask.Options.ForceFullBackup)
                    {
                        messagesToPreparePreview = await ewsProviderLegacy.GetSynchronizeMessagesAsync(cloudTask, localUnprotectedItems, teamsDataFolder.Id.UniqueId, localSynchronizationToken, _saveFilesToFileSystemParallelRunner.OnThrottling, cloudTask.CancellationSource.Token, true, TeamSource.Channel)
                            .Buffer(MessagePreviewCount)
                            .SelectAwait(async chunk => await DecorateMessageWithActionAsync(cloudTask, _featureHelper, chunk.ToList()))
                            .SelectMany(chunk => ExecuteMessageFileOnFileSystem(chunk.ToList(), cloudTask, messageContainer, _featureHelper, ewsProviderLegacy, channel.ExternalSourceId, cloudTask.CancellationSource.Token, teamsProtectedApiSupported))
                            .ToListAsync(cloudTask.CancellationSource.Token);
                    }
                    else
                    {
                        var changedItems = await ewsProviderLegacy.GetSynchronizeMessagesAsync(cloudTask, localUnprotectedItems, teamsDataFolder.Id.UniqueId, localSynchronizationToken, _saveFilesToFileSystemParallelRunner.OnThrottling, cloudTask.CancellationSource.Token, true, TeamSource.Channel)
                            .ToListAsync(cloudTask.CancellationSource.Token);

                        var detailsBackupMessages = changedItems.ToList();
                        // When nothing changed, messagesToPreparePreview keeps its value from an
                        // earlier pass, or stays empty on the first pass.
                        if (detailsBackupMessages.Any())
                        {
                            messagesToPreparePreview = await ExecuteMessageFileOnFileSystem(
                                await DecorateMessageWithActionAsync(cloudTask, _featureHelper, detailsBackupMessages), cloudTask, messageContainer, _featureHelper, ewsProviderLegacy,
                                channel.ExternalSourceId, cloudTask.CancellationSource.Token, teamsProtectedApiSupported).ToListAsync(CancellationToken.None);
                        }
                    }

                    // A token is stored only when the provider reports it set. It also becomes the
                    // starting token of the next pass, so a retry resumes from where the previous
                    // pass ended.
                    if (ewsProviderLegacy.SynchronizationToken is { IsSet: true })
                    {
                        processedSynchronizationTokens[OptionalPropertiesNames.LocalSynchronizationToken + messageContainer.ExternalSourceId] = ewsProviderLegacy.SynchronizationToken;
                        localSynchronizationToken = ewsProviderLegacy.SynchronizationToken;
                    }

                    // Items that failed in this pass become the only input of the next pass, and
                    // the loop condition tests them.
                    var leftItems = GetUnprotectedObjects(messagesToPreparePreview);
                    localUnprotectedItems.Clear();

                    localUnprotectedItems = leftItems;

                    // A preview is sent after every pass, retries included, from that pass's
                    // results.
                    await SendChannelMessagesPreviewAsync(cloudTask, ewsProviderLegacy, mailbox, channel, messagesToPreparePreview, messageContainer, teamsProtectedApiSupported, privateChannel);

                    retryNr++;
                }
                while (retryNr <= _featureHelper.Configuration.Retries && localUnprotectedItems.Any());
            }
            catch (TeamsFolderNotFoundException)
            {
                _featureHelper.Logger.Warning("Conversation for {Mailbox} not initialized", mailbox);
            }
            finally
            {
                await SendSynchronizationTokensAsync(processedSynchronizationTokens, cloudTask, _featureHelper);
            }
        }

        /// <summary>
        /// Builds preview entries for one container. Only results with a TeamsEmail whose
        /// "TeamId,ChannelId,teamsMessages" string equals the container id count, and
        /// NewExternalSourceId is used in preference to ExternalSourceId.
        /// </summary>
        private async Task<List<TeamsMessage>> PrepareMessagesForPreview(ITeamsCloudTask taskDetails, IEWSProviderLegacy ewsProviderLegacy, IEnumerable<ResultBackupMessage> teamsBackupMessages, ProtectedObjectDetails messagesContainer, bool teamsProtectedApiSupported, bool privateChannel)
        {
            var containerId = messagesContainer.NewExternalSourceId ?? messagesContainer.ExternalSourceId;

            // Message ids are parsed as Int64, and a non-numeric id makes Convert throw. Sorting
            // newest first, taking MessagePreviewCount, then sorting back gives the newest
            // messages oldest-first. With ids 5, 9, 7 and a count of 2 this keeps 9 and 7,
            // returned as 7, 9.
            var resultBackupMessages = teamsBackupMessages
                .Where(t => t.TeamsEmail != null)
                .Where(t => $"{t.TeamsEmail.TeamId},{t.TeamsEmail.ChannelId},teamsMessages" == containerId)
                .OrderByDescending(t => Convert.ToInt64(t.TeamsEmail.MessageId)).Take(MessagePreviewCount).OrderBy(x => Convert.ToInt64(x.TeamsEmail.MessageId)).ToList();

            var teamsMessages = new List<TeamsMessage>();

            foreach (var resultBackupMessage in resultBackupMessages)
            {
                var teamsEmail = resultBackupMessage.TeamsEmail;

                // DateTimeSent is filled from the numeric message id, which also sets the
                // preview's order in GetUpToDateTeamsMessages.
                var messageToAdd = new TeamsMessage
                {
                    IdMessage = teamsEmail.MessageId,
                    IdParentMessage = teamsEmail.ParentMessageId,
                    IdChannel = teamsEmail.ChannelId,
                    ChannelType = teamsEmail.ChannelType,
                    DateTimeSent = Convert.ToInt64(teamsEmail.MessageId),
                    ChatId = teamsEmail.ChatId,
                    Initials = teamsEmail.Initials,
                    Attachments = resultBackupMessage.AttachmentsNames?.Select(at => new TeamsMessageAttachment { Name = at }).ToList()
                };

                // This exact sender id gets a fixed name and initials. A null sender id keeps the
                // initials copied above and leaves From unset.
                if (teamsEmail.SenderId == "00000000-0000-0000-0000-000000000000")
                {
                    messageToAdd.From = "Remote user";
                    messageToAdd.Initials = "RU";
                }
                else if (teamsEmail.SenderId != null)
                {
                    messageToAdd.Initials = teamsEmail.Initials;
                    messageToAdd.From = teamsEmail.DisplayName;
                }

                // For a deleted message no body is fetched; the placeholder text is generated from
                // the deletion time in Unix milliseconds.
                if (resultBackupMessage.TeamsChatMessage?.DeletedDateTime != null)
                {
                    messageToAdd.Body = TeamsMessagesFeatureHelper.GenerateDeletedMessagePreviewContent(resultBackupMessage.TeamsChatMessage.DeletedDateTime!.Value.ToUnixTimeMilliseconds());
                }
                else
                {
                    var (messageBody, chatId) = await PrepareMessageBody(taskDetails, ewsProviderLegacy, teamsEmail, teamsProtectedApiSupported, resultBackupMessage.TeamsChatMessage, privateChannel);
                    messageToAdd.Body = messageBody;
                    // A chat id returned with the body replaces the one copied from the email only
                    // when it is non-empty.
                    if (!string.IsNullOrEmpty(chatId))
                    {
                        messageToAdd.ChatId = chatId;
                    }
                }

                teamsMessages.Add(messageToAdd);
            }

            return teamsMessages;
        }

        /// <summary>
        /// Gets the body through the provider. If EWS reports the item missing, it logs the error
        /// with the message id and falls back to the unprotected body with a localized footer,
        /// returning a null chat id. Every other service error is rethrown.
        /// </summary>
        private async Task<(string MessageBody, string ChatId)> PrepareMessageBody(ICloudTask cloudTask, IEWSProviderLegacy ewsProviderLegacy, TeamsEmail teamsEmail, bool teamsProtectedApiSupported, ChatMessage teamsChatMessage, bool privateChannel)
        {
            try
            {
                var messageBody = await ewsProviderLegacy.GetMessageBodyAsync(cloudTask, teamsEmail, teamsChatMessage, teamsProtectedApiSupported, privateChannel, cloudTask.CancellationSource.Token);

                return (messageBody.Body, messageBody.ChatId);
            }
            catch (ServiceResponseException exception)
            {
                if (exception.ErrorCode == ServiceError.ErrorItemNotFound)
                {
                    var exceptionMessageBuilder = new DotSeparatedMessageBuilder();
                    exceptionMessageBuilder.Append(exception.Message);
                    exceptionMessageBuilder.Append("TeamsMessageId: " + teamsEmail.MessageId);
                    cloudTask.LogInfo(exceptionMessageBuilder.ToString());

                    // The fallback uses CancellationToken.None, so cancelling the task does not
                    // stop it.
                    var messageBody = await ewsProviderLegacy.GetNotProtectedMessageBodyIfExists(teamsEmail.MessageId, teamsChatMessage,
                        String.Format(_featureHelper.StringResourceManager.GetString("ExchangeMessageFooter", cloudTask.Options.ReportLanguage), teamsEmail.MessageId),
                        CancellationToken.None);

                    return (messageBody, null);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Messages with the Ignore action are dropped before the preview is built. Errors that
        /// TaskStateHandler marks as interrupting are rethrown. Other errors are logged and
        /// recorded against the mailbox, so a preview failure does not end the backup.
        /// </summary>
        public async Task SendChannelMessagesPreviewAsync(ITeamsCloudTask cloudTask, IEWSProviderLegacy ewsProviderLegacy, string mailbox, ProtectedObjectDetails channel, IEnumerable<ResultBackupMessage> teamsBackupMessages, ProtectedObjectDetails messageContainer, bool teamsProtectedApiSupported, bool privateChannel)
        {
            try
            {
                var currentChatEmails = await PrepareMessagesForPreview(cloudTask, ewsProviderLegacy, teamsBackupMessages.Where(m => m.Action != Office365ChangeType.Ignore), messageContainer, teamsProtectedApiSupported, privateChannel);
                var messagesToSend = await GetUpToDateTeamsMessages(channel.Guid, currentChatEmails, cloudTask.CancellationSource.Token);

                // The preview is sent to the channel's Guid. A false result only skips the debug
                // log.
                var result = await _restService.SetMessagePreviewAsync(channel.Guid, messagesToSend, cloudTask.CancellationSource.Token);

                if (result)
                {
                    _featureHelper.Logger.Debug("{FileType} '{ExternalSourceId}', action 'preview', status 'completed', messages '{Count}' ", ProtectedObjectType.TeamsMessagesContainer, channel.ExternalSourceId, messagesToSend.Count);
                }
            }
            catch (TeamsFolderNotFoundException)
            {
                _featureHelper.Logger.Warning("Conversation for {Mailbox} not initialized", mailbox);
            }
            catch (Exception e)
            {
                if (TaskStateHandler.ShouldInterruptTask(e))
                {
                    throw;
                }

                _featureHelper.Logger.ErrorWithSource(e, "has thrown an exception", typeof(TeamsChannelMessageBackupFeature).Name, nameof(SendChannelMessagesPreviewAsync));
                _featureHelper.ErrorHandler.SetError(mailbox, e);
            }
        }

        /// <summary>
        /// Replaces the body of every message in the channel's stored preview with a deletion
        /// notice built from the container's last version deletion date, then writes the preview
        /// back. A null stored preview leaves nothing to do.
        /// </summary>
        public async Task SendDeletedChannelMessagesPreviewAsync(ITeamsCloudTask cloudTask, ProtectedObjectDetails channel, string mailbox, ProtectedObjectDetails messageContainer)
        {
            try
            {
                // Errors here are handled like those in SendChannelMessagesPreviewAsync:
                // interrupting errors are rethrown, others are logged and recorded for the
                // mailbox.
                var lastPreviewMessages = await _restService.GetMessagesPreviewAsync(channel.Guid, cloudTask.CancellationSource.Token);

                if (lastPreviewMessages != null)
                {
                    foreach (var lastPreviewMessage in lastPreviewMessages)
                    {
                        lastPreviewMessage.Body = TeamsMessagesFeatureHelper.GenerateDeletedMessagePreviewContent(messageContainer.LastVersion.DeletionDate);
                    }

                    var result = await _restService.SetMessagePreviewAsync(channel.Guid, lastPreviewMessages, cloudTask.CancellationSource.Token);

                    if (result)
                    {
                        _featureHelper.Logger.Debug("{FileType} '{ExternalSourceId}', action '{Action}', status '{Status}', messages '{Count}' ",
                                                    ProtectedObjectType.TeamsMessagesContainer, channel.ExternalSourceId, "preview", "completed", lastPreviewMessages.Count);
                    }
                }
            }
            catch (TeamsFolderNotFoundException)
            {
                _featureHelper.Logger.Warning("Conversation for {Mailbox} not initialized", mailbox);
            }
            catch (Exception e)
            {
                if (TaskStateHandler.ShouldInterruptTask(e))
                {
                    throw;
                }

                _featureHelper.Logger.ErrorWithSource(e, "has thrown an exception", typeof(TeamsChannelMessageBackupFeature).Name, nameof(SendDeletedChannelMessagesPreviewAsync));
                _featureHelper.ErrorHandler.SetError(mailbox, e);
            }
        }

        /// <summary>
        /// Fills a short preview with entries from the stored preview. Both early returns hand back
        /// currentChatEmails unchanged, in the order they were given.
        /// </summary>
        private async Task<List<TeamsMessage>> GetUpToDateTeamsMessages(string messageContainerGuid, List<TeamsMessage> currentChatEmails, CancellationToken cancellationToken)
        {
            // There are already 25 emails. No need to get them once more.
            if (currentChatEmails.Count >= MessagePreviewCount)
            {
                return currentChatEmails;
            }

            // The stored preview is read from the REST service for this container's Guid, and a
            // null or empty result skips the merge.
            var existingLastPreviewMessages = await _restService.GetMessagesPreviewAsync(messageContainerGuid, cancellationToken);

            if (existingLastPreviewMessages == null || !existingLastPreviewMessages.Any())
            {
                return currentChatEmails;
            }

            // New entries win over stored ones: a stored message is added only when its id is not
            // already present. Then the newest MessagePreviewCount are kept, oldest-first. With a
            // count of 3, new {10, 12} and stored {8, 10, 11}, this adds 8 and 11 and returns 10,
            // 11, 12.
            var newPreviewMessages = currentChatEmails.OrderByDescending(x => x.DateTimeSent).Take(MessagePreviewCount).ToList();

            newPreviewMessages.AddRange(existingLastPreviewMessages.Where(existingPreviewMessage => newPreviewMessages.All(rm => rm.IdMessage != existingPreviewMessage.IdMessage)));
            newPreviewMessages = newPreviewMessages.OrderByDescending(x => x.DateTimeSent).Take(MessagePreviewCount).Reverse().ToList();

            return newPreviewMessages;
        }

        /// <summary>
        /// Joins the first letter of the given name and the surname. A null part adds nothing,
        /// since concatenating a null string gives an empty one.
        /// </summary>
        private static string GetInitials(User sender)
        {
            return sender.GivenName?.Substring(0, 1) + sender.Surname?.Substring(0, 1);
        }

        /// <summary>
        /// Looks the user up by id through the Graph client. Any exception is swallowed and returns
        /// null, so callers must handle a null user.
        /// </summary>
        private async Task<User> GetUserAsync(string id, CancellationToken token)
        {
            try
            {
                return await _graphProvider.GraphClient.Users[id]
                    .Request()
                    .GetAsync(token);
            }
            catch
            {
                return (null);
            }
        }
    }
}

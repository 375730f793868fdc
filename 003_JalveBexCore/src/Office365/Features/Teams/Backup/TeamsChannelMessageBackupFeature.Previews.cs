/*
 * Backs up the Teams channel messages kept in an Exchange mailbox folder and keeps a short preview
 * of the latest messages up to date. BackupMessagesViaExchangeAsync finds the folder and its
 * container, pulls changed messages through the EWS provider using synchronization tokens, saves
 * them, and retries items left unprotected. After each pass it calls
 * SendChannelMessagesPreviewAsync, which builds TeamsMessage entries in PrepareMessagesForPreview,
 * merges them with the preview the REST service already holds in GetUpToDateTeamsMessages, and
 * sends the result back. SendDeletedChannelMessagesPreviewAsync rewrites the stored preview bodies
 * as deleted-message content. Tokens gathered during a run are sent from a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Tasks;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using Microsoft.Graph;
using Microsoft.Online.SharePoint.TenantAdministration;
using Serilog;
using User = Microsoft.Graph.User;

namespace JalveBex.Core.Office365.Features.Teams.Backup
{
    public partial class TeamsChannelMessageBackupFeature : BackupFeatureBase, IBackupTask
    {
        /// <summary>
        /// Runs at least one backup pass over the channel's Exchange folder and repeats it only for
        /// items that came back unprotected. Each pass syncs from the latest token, saves the
        /// messages and then publishes the preview.
        /// </summary>
        private async Task BackupMessagesViaExchangeAsync(ITeamsCloudTask cloudTask,
            IEWSProvider ewsProvider, string mailbox, ProtectedObjectDetails channel,
            bool teamsProtectedApiSupported = false, bool privateChannel = false)
        {
            // Tokens are collected here, keyed per container, and persisted only in the finally
            // block. A token recorded by an earlier pass is therefore still sent if a later pass
            // throws.
            var processedSynchronizationTokens = new Dictionary<string, SynchronizationToken>();

            // The local and the field refer to the same runner, so helper methods that read the
            // field share it. Its OnThrottling callback is passed to every EWS call below, and the
            // using disposes it when the method returns.
            using var saveFilesToFileSystemParallelRunner = _saveFilesToFileSystemParallelRunner = new ParallelRunner<DetailsBackupMessage, StageBackupMessage>(
                _featureHelper.Logger, MessagePreviewCount);
            try
            {
                // A TeamsFolderNotFoundException raised anywhere in this try is caught below and
                // only logged as a warning. In that case no preview is sent for the channel.
                var teamsDataFolder = await ewsProvider.GetTeamsMessagesDataFolderAsync(mailbox, _saveFilesToFileSystemParallelRunner.OnThrottling, cloudTask.CancellationSource.Token);

                // The container is identified by the folder's unique id, and the same id keys the
                // local synchronization state further down.
                ProtectedObjectDetails teamsMessagesContainer =
                    await _featureHelper.RestoreContainerAsync(
                        cloudTask,
                        channel,
                        "teamsMessages",
                        ProtectedObjectType.TeamsMessages,
                        teamsDataFolder.Id.UniqueId);
                var unprotectedItems = await LoadUnprotectedObjectsAsync(_featureHelper);
                // The loaded items are copied into a local dictionary because each pass replaces
                // it with that pass's failures.
                var localUnprotectedItems = unprotectedItems.ToDictionary(
                    unprotectedItem => unprotectedItem.Key,
                    unprotectedItem => unprotectedItem.Value);
                
                // A forced full backup starts with no tokens, so the sync reads the folder from
                // the beginning instead of resuming.
                var localSynchronizationTokens = cloudTask.Options.ForceFullBackup
                    ? new Dictionary<string, SynchronizationToken>()
                    : LoadSynchronizationTokens(cloudTask, _featureHelper,
                        new []
                        {
                            teamsMessagesContainer
                        });
                
                var localSynchronizationToken
                    = GetSynchronizationToken(localSynchronizationTokens,
                        LocalSynchronizationStateKey(teamsDataFolder.Id.UniqueId));

                var teamsMessages = await _featureHelper.GetSynchronizedContainersAsync(teamsMessagesContainer,
                        ProtectedObjectType.TeamsMessages, token: cloudTask.CancellationSource.Token)
                    .ToListAsync();
                
                // Single throws if the container yields zero or more than one synchronized
                // container, so exactly one is required.
                var messageContainer = teamsMessages.Single();
                _featureHelper.SetProgress(cloudTask);

                int retryNr = 0;
                // Starting with an empty list means a first pass that finds no changes still sends
                // an empty collection to the preview step.
                IEnumerable<ResultBackupMessage> messagesToPreparePreview = new List<ResultBackupMessage>();

                do
                {
                    if (retryNr > 0)
                    {
                        _featureHelper.Logger.Information("Processing failed objects #{RetryNr}", retryNr); 
                    }

                    if (cloudTask.Options.ForceFullBackup)
                    {
                        // The full-backup path streams messages in chunks of MessagePreviewCount.
                        // Each chunk is decorated with actions and then written out, and the
                        // results of all chunks are flattened into one list.
                        messagesToPreparePreview = await ewsProvider.GetSynchronizeMessagesAsync(cloudTask,
                                localUnprotectedItems,
                                teamsDataFolder.Id.UniqueId,
                                localSynchronizationToken,
                                _saveFilesToFileSystemParallelRunner.OnThrottling,
                                cloudTask.CancellationSource.Token, teamSource: TeamSource.Channel)
                            .Buffer(MessagePreviewCount)
                            .SelectAwait(async chunk => await DecorateMessageWithActionAsync(cloudTask, _featureHelper, chunk.ToList()))
                            .SelectMany(chunk => ExecuteMessageFileOnFileSystem(chunk.ToList(), cloudTask, messageContainer,
                                _featureHelper, ewsProvider, channel.ExternalSourceId,
                                cloudTask.CancellationSource.Token, teamsProtectedApiSupported))
                            .ToListAsync(cloudTask.CancellationSource.Token);
                    }
                    else
                    {
                        // The incremental path loads every changed message into memory first, then
                        // decorates and saves them in one batch.
                        var folderEmailMessages = await ewsProvider.GetSynchronizeMessagesAsync(
                                cloudTask,
                                localUnprotectedItems,
                                teamsDataFolder.Id.UniqueId,
                                localSynchronizationToken,
                                _saveFilesToFileSystemParallelRunner.OnThrottling,
                                cloudTask.CancellationSource.Token,
                                teamSource: TeamSource.Channel)
                            .ToListAsync(cloudTask.CancellationSource.Token);
                    
                        // When there are no changes, nothing is decorated or saved, and
                        // messagesToPreparePreview keeps its previous value.
                        if (folderEmailMessages.Any())
                        {
                            var messages = ExecuteMessageFileOnFileSystem(
                                await DecorateMessageWithActionAsync(cloudTask, _featureHelper, folderEmailMessages),
                                cloudTask,
                                messageContainer,
                                _featureHelper,
                                ewsProvider,
                                channel.ExternalSourceId, cloudTask.CancellationSource.Token,
                                teamsProtectedApiSupported);

                            messagesToPreparePreview = await messages.ToListAsync();
                        }
                    }

                    // The token is recorded only when the provider marks it as set. Recording it
                    // also moves localSynchronizationToken forward, so the next retry pass resumes
                    // from it instead of repeating the same range.
                    if (ewsProvider.SynchronizationToken is { IsSet: true })
                    {
                        processedSynchronizationTokens[OptionalPropertiesNames.LocalSynchronizationToken + messageContainer.ExternalSourceId] = ewsProvider.SynchronizationToken;
                        localSynchronizationToken = ewsProvider.SynchronizationToken;
                    }
                    
                    // The unprotected set is replaced by this pass's failures, so a retry only
                    // revisits those items. The loop below stops when none are left or the retries
                    // run out. With Retries = 2, retryNr takes the values 0, 1 and 2, giving at
                    // most three passes; with Retries = 0 there is exactly one pass.
                    var unprotectedMessages = GetUnprotectedObjects(messagesToPreparePreview);
                    localUnprotectedItems.Clear();
                    localUnprotectedItems = unprotectedMessages;
                    
                    // The preview is refreshed after every pass, including retry passes.
                    await SendChannelMessagesPreviewAsync(cloudTask, ewsProvider,
                        mailbox, channel, messagesToPreparePreview, messageContainer,
                        teamsProtectedApiSupported, privateChannel);
                    
                } while (++retryNr <= _featureHelper.Configuration.Retries && localUnprotectedItems.Any());
            }
            catch (TeamsFolderNotFoundException)
            {
                // Catching this exception ends the method without a preview. The finally block
                // still sends whatever tokens were collected.
                _featureHelper.Logger.Warning("Conversation for {Mailbox} not initialized", mailbox);
            }
            finally
            {
                // Runs on success, on the caught exception and on any exception that escapes,
                // including cancellation.
                await SendSynchronizationTokensAsync(processedSynchronizationTokens, cloudTask, _featureHelper);
            }
        }

        /// <summary>
        /// Picks the newest messages that belong to this container and converts them to
        /// TeamsMessage preview entries, returned oldest first.
        /// </summary>
        private async Task<List<TeamsMessage>> PrepareMessagesForPreview(ITeamsCloudTask taskDetails,
            IEWSProvider ewsProvider,
            IEnumerable<ResultBackupMessage> teamsBackupMessages,
            ProtectedObjectDetails messagesContainer,
            bool teamsProtectedApiSupported, bool privateChannel)
        {
            // The newer external id is preferred when present. It is compared against the
            // "TeamId,ChannelId,teamsMessages" string built from each message.
            string containerId = messagesContainer.NewExternalSourceId ?? messagesContainer.ExternalSourceId;
            // MessageId is parsed as a 64-bit number and used both for ordering and as
            // DateTimeSent. With ids 5, 9, 7, 3 and a preview count of 3, the code takes 9, 7, 5
            // and returns 5, 7, 9.
            var messagesForPreview = teamsBackupMessages.Where(t => t.TeamsEmail is not null)
                .Where(t => $"{t.TeamsEmail.TeamId},{t.TeamsEmail.ChannelId},teamsMessages" ==
                            containerId)
                .OrderByDescending(t => Convert.ToInt64(t.TeamsEmail.MessageId))
                .Take(MessagePreviewCount)
                .OrderBy(x => Convert.ToInt64(x.TeamsEmail.MessageId))
                .ToList();

            List<TeamsMessage> listToReturn = new List<TeamsMessage>();
            
            foreach (ResultBackupMessage resultBackupMessage in messagesForPreview)
            {
                TeamsEmail teamsEmail = resultBackupMessage.TeamsEmail;

                // ChatId and Initials start from the email and may be overwritten below by the
                // sender check or by the chat id returned from PrepareMessagePreview.
                TeamsMessage messageToAdd = new TeamsMessage
                {
                    IdMessage = teamsEmail.MessageId,
                    IdParentMessage = teamsEmail.ParentMessageId,
                    IdChannel = teamsEmail.ChannelId,
                    ChannelType = teamsEmail.ChannelType,
                    DateTimeSent = Convert.ToInt64(teamsEmail.MessageId),
                    ChatId = teamsEmail.ChatId, 
                    Initials = teamsEmail.Initials,
                    Attachments = resultBackupMessage.AttachmentsNames?.Select(at => new TeamsMessageAttachment { Name = at}).ToList()
                };
                
                // An all-zero sender id gets the fixed "Remote user" label. A null sender id
                // leaves From unset and keeps the email's initials.
                if (teamsEmail.SenderId == "00000000-0000-0000-0000-000000000000")
                {
                    messageToAdd.From = "Remote user";
                    messageToAdd.Initials = "RU";
                }
                else if (teamsEmail.SenderId != null)
                {
                    messageToAdd.Initials =  teamsEmail.Initials;
                    messageToAdd.From = teamsEmail.DisplayName;
                }

                // A message with a deletion time gets generated deleted-message content instead of
                // its body, so PrepareMessagePreview is never called for it.
                if (resultBackupMessage.TeamsChatMessage?.DeletedDateTime is not null)
                {
                    messageToAdd.Body = TeamsMessagesFeatureHelper.GenerateDeletedMessagePreviewContent(resultBackupMessage
                        .TeamsChatMessage.DeletedDateTime.GetValueOrDefault().ToUnixTimeMilliseconds());
                }
                else
                {
                    // The returned chat id replaces the one copied from the email only when it is
                    // non-empty.
                    var (preview, updatedChatId) = await PrepareMessagePreview(teamsProtectedApiSupported, teamsEmail, resultBackupMessage.TeamsChatMessage, ewsProvider, privateChannel, taskDetails);
                    
                    messageToAdd.Body = preview;
                    if (!string.IsNullOrEmpty(updatedChatId))
                    {
                        messageToAdd.ChatId = updatedChatId;
                    } 
                }
                
                listToReturn.Add(messageToAdd);
            }
            return listToReturn;
        }

        /// <summary>
        /// Skips messages whose action is Ignore, builds their preview entries, merges them with
        /// the stored preview and sends the result. Exceptions that TaskStateHandler marks as
        /// interrupting are rethrown. Any other exception is logged and recorded against the
        /// mailbox, so a preview failure does not abort the backup pass.
        /// </summary>
        public async Task SendChannelMessagesPreviewAsync(ITeamsCloudTask cloudTask,
            IEWSProvider ewsProvider, string mailbox, ProtectedObjectDetails channel,
            IEnumerable<ResultBackupMessage> teamsBackupMessages, ProtectedObjectDetails messageContainer,
            bool teamsProtectedApiSupported, bool privateChannel)
        {
            try
            {
                var messagesToSend = await PrepareMessagesForPreview(cloudTask, ewsProvider,
                    teamsBackupMessages.Where(m => m.Action != Office365ChangeType.Ignore),
                    messageContainer, teamsProtectedApiSupported, privateChannel);
  
                var messagesWithExchangeData =
                    await GetUpToDateTeamsMessages(channel.Guid, messagesToSend, cloudTask.CancellationSource.Token);
                
                var responseMessage =
                    await _restService.SetMessagePreviewAsync(channel.Guid, messagesWithExchangeData,
                        cloudTask.CancellationSource.Token);

                // A false response is not logged and not treated as an error.
                if (responseMessage)
                {
                    _featureHelper.Logger.Debug("{FileType} '{ExternalSourceId}', action 'preview', status 'completed', messages '{Count}' ",
                        ProtectedObjectType.TeamsMessages, channel.ExternalSourceId, messagesWithExchangeData.Count);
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
                _featureHelper.Logger.ErrorWithSource(e, "has thrown an exception", nameof(TeamsChannelMessageBackupFeature), nameof(SendChannelMessagesPreviewAsync));
                _featureHelper.ErrorHandler.SetError(mailbox, e);
            }
        }

        /// <summary>
        /// Replaces the body of every message in the currently stored preview with deleted-message
        /// content, using the container's last deletion date, and sends the preview back. A null
        /// stored preview means nothing is sent. Errors are handled the same way as in
        /// SendChannelMessagesPreviewAsync.
        /// </summary>
        public async Task SendDeletedChannelMessagesPreviewAsync(ITeamsCloudTask cloudTask,
            ProtectedObjectDetails channel, string mailbox, ProtectedObjectDetails messageContainer)
        {
            try
            {
                var lastPreviewMessages =
                    await _restService.GetMessagesPreviewAsync(channel.Guid, cloudTask.CancellationSource.Token);
                
                if(lastPreviewMessages != null)
                {
                    foreach (var message in lastPreviewMessages)
                    {
                        message.Body = TeamsMessagesFeatureHelper.GenerateDeletedMessagePreviewContent(messageContainer.LastVersion
                            .DeletionDate);
                    }
                    
                    var responseMessage =
                        await _restService.SetMessagePreviewAsync(channel.Guid, lastPreviewMessages,
                            cloudTask.CancellationSource.Token);

                    if (responseMessage)
                    {
                        _featureHelper.Logger.Debug("{FileType} '{ExternalSourceId}', action '{Action}', status '{Status}', messages '{Count}' ",
                            ProtectedObjectType.TeamsMessages, channel.ExternalSourceId, "preview", "completed", lastPreviewMessages.Count);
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
                _featureHelper.Logger.ErrorWithSource(e, "has thrown an exception", nameof(TeamsChannelMessageBackupFeature), nameof(SendDeletedChannelMessagesPreviewAsync));
                _featureHelper.ErrorHandler.SetError(mailbox, e);
            }
        }

        /// <summary>
        /// Tops up a short preview with messages already stored on the server. A list with at least
        /// MessagePreviewCount entries is returned as is, without trimming or reordering. So is any
        /// list when the server holds no preview.
        /// </summary>
        private async Task<List<TeamsMessage>> GetUpToDateTeamsMessages(string messageContainerGuid, List<TeamsMessage> currentChatEmails, CancellationToken cancellationToken)
        {
            if (currentChatEmails.Count >= MessagePreviewCount)
            {
                return currentChatEmails;
            }

            var existingPreviewMessages = await _restService.GetMessagesPreviewAsync(messageContainerGuid, cancellationToken);
            
            if (existingPreviewMessages is not { Count: > 0 })
            {
                return currentChatEmails;
            }

            List<TeamsMessage> newPreviewMessages
                = currentChatEmails.OrderByDescending(x => x.DateTimeSent)
                    .Take(MessagePreviewCount)
                    .ToList();

            // Stored messages are added only when their IdMessage is not already present, so the
            // freshly built copy wins over the stored one.
            newPreviewMessages.AddRange(existingPreviewMessages.Where(existingPreviewMessage
                => newPreviewMessages.All(rm => rm.IdMessage != existingPreviewMessage.IdMessage)));

            // The merged list keeps the newest MessagePreviewCount entries and is reversed to
            // oldest first. With a count of 5, current ids 10 and 11 and stored ids 7 to 10, the
            // merge gives 11, 10, 9, 8, 7 and the method returns 7, 8, 9, 10, 11.
            newPreviewMessages = newPreviewMessages
                .OrderByDescending(x => x.DateTimeSent)
                    .Take(MessagePreviewCount)
                    .Reverse()
                    .ToList();

            return newPreviewMessages;
        }
        
        private static string GetInitials(User sender)
        {
            // Concatenates the first letters of the given name and surname. A null part
            // contributes nothing, so both null yields an empty string.
            return sender.GivenName?.Substring(0, 1) + sender.Surname?.Substring(0, 1);
        }
        
        /// <summary>
        /// Looks up a user through the Graph client by id. Any exception is swallowed and null is
        /// returned, so callers must handle null both for an unknown user and for a failed request.
        /// </summary>
        private async Task<User> GetUserAsync(string id, CancellationToken token)
        {
            try
            {
                return await _graphProvider.GraphClient.Users[id].Request().GetAsync(token);
            }
            catch
            {
                return null;
            }
        }
    }
}

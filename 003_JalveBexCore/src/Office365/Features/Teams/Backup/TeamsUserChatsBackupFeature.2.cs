/*
 * Backs up a user's Teams chats by reading the Teams messages folder of an Exchange mailbox
 * through the legacy EWS provider, then publishes a preview of recent messages for each chat.
 * BackupChatsViaExchangeAsync restores the chats container, loads incremental state unless a full
 * backup is forced, and streams synchronized messages through Akka flows that decorate deletions,
 * synchronize containers, process messages and finish. Items that were not backed up are fed into
 * further passes, up to the configured retry count. After each pass, SendChatsMessagesPreviewAsync
 * resolves sender names through Microsoft Graph and merges them into the server's stored preview.
 * Collected synchronization tokens are sent in a finally block.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http.Headers;
using Akka;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.Messages.Job;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using ErrorHandler = JalveBex.Core.Office365.Infrastructure.Handlers.ErrorHandler;

namespace JalveBex.Core.Office365.Features.Teams.Backup;

public partial class TeamsUserChatsBackupFeature : BackupFeatureBase, IBackupTask
{
    private async Task BackupChatsViaExchangeAsync(
        IUserCloudTask cloudTask,
        ProtectedObjectDetails restoredTeamContainer,
        IEWSProviderLegacy ewsProviderLegacy,
        string mailbox)
    {
        // Keys are the LocalSynchronizationToken prefix plus the container's external id. Entries
        // are added only after a pass that yields a set token. Because the dictionary is sent in
        // finally, progress from completed passes is kept even if a later pass throws.
        var processedSynchronizationTokens = new Dictionary<string, SynchronizationToken>();
        // The runner is recreated on every call. Its OnThrottling callback is handed to each EWS
        // call below.
        _saveFilesToFileSystemParallelRunner = new ParallelRunner<DetailsBackupMessage, StageBackupMessage>(_featureHelper.Logger, 25);
        try
        {
            var teamsDataFolder = await ewsProviderLegacy.GetTeamsMessagesDataFolderAsync(
                mailbox,
                _saveFilesToFileSystemParallelRunner.OnThrottling,
                cloudTask.CancellationSource.Token);

            var container = await _featureHelper.RestoreContainerAsync(
                cloudTask,
                restoredTeamContainer,
                "userChats",
                ProtectedObjectType.TeamsUserChatsContainerNormal,
                teamsDataFolder.Id.UniqueId);

            var unprotectedObjects = await LoadUnprotectedObjectsAsync(_featureHelper);

            // This is a mutable copy because each pass replaces it with the items that failed in
            // that pass.
            var localUnprotectedItems = unprotectedObjects
                .ToDictionary(
                    unprotectedItem => unprotectedItem.Key,
                    unprotectedItem => unprotectedItem.Value);

            // With ForceFullBackup, the backup starts from an empty state map and uses only the
            // restored container. Otherwise it loads saved states and the server's non-deleted
            // synchronized containers.
            var remoteSynchronizationStates = cloudTask.Options.ForceFullBackup
                ? new Dictionary<string, SynchronizationToken>()
                : LoadSynchronizationStates(cloudTask, _featureHelper, new[] { container });

            var localSynchronizationToken = GetSynchronizationToken(remoteSynchronizationStates, LocalSynchronizationStateKey(teamsDataFolder.Id.UniqueId));
            
            var containers = cloudTask.Options.ForceFullBackup
                ? new List<ProtectedObjectDetails> { container }
                : await _featureHelper
                    .GetSynchronizedContainersAsync(container, ProtectedObjectType.TeamsUserChatsContainerNormal, null, token: cloudTask.CancellationSource.Token)
                    .Where(c => !c.Deleted).ToListAsync();

            // Shared by SynchronizeContainersFlow and ProcessMessageFlow, so it must tolerate
            // concurrent writes.
            var synchronizedContainers = new ConcurrentDictionary<string, ProtectedObjectDetails>();

            var retryNumber = 0;
            List<ResultBackupMessage> result;

            // The first pass has retryNumber 0. The loop continues while ++retryNumber is at most
            // Retries and failed items remain. With Retries = 2 this gives at most three passes
            // (0, 1 and 2); with Retries = 0 it gives exactly one.
            do
            {
                if (retryNumber > 0)
                {
                    _featureHelper.Logger.Information("Processing failed objects #{RetryNumber}", retryNumber);
                }
                
                // Sink.Seq collects every result, so a pass runs to completion before the
                // provider's token and the failures are examined.
                result = (await Source.From(ewsProviderLegacy.GetSynchronizeMessagesAsync(
                        cloudTask,
                        localUnprotectedItems,
                        teamsDataFolder.Id.UniqueId,
                        localSynchronizationToken: localSynchronizationToken,
                        _saveFilesToFileSystemParallelRunner.OnThrottling,
                        cloudTask.CancellationSource.Token,
                        causedByDelete: true,
                        source: TeamSource.Chat).ToEnumerable())
                    .Via(DecorateChatWithActionFlow(cloudTask, _featureHelper))
                    .Via(SynchronizeContainersFlow(cloudTask, containers, synchronizedContainers))
                    .Via(ProcessMessageFlow(cloudTask, _featureHelper, ewsProviderLegacy, synchronizedContainers))
                    .Via(FinishFlow(cloudTask, _featureHelper))
                    .RunWith(Sink.Seq<ResultBackupMessage>(), _featureHelper.ActorMaterializer)).ToList();
                    
                // Advancing localSynchronizationToken makes the next retry pass continue from
                // where this pass ended.
                if (ewsProviderLegacy.SynchronizationToken?.IsSet == true)
                {
                    processedSynchronizationTokens[OptionalPropertiesNames.LocalSynchronizationToken + container.ExternalSourceId] = ewsProviderLegacy.SynchronizationToken;
                    localSynchronizationToken = ewsProviderLegacy.SynchronizationToken;
                }

                // Only items whose BackedUp is false become the next pass's input. An empty result
                // ends the loop.
                var resultUnprotectedObjects = GetUnprotectedObjects(result);
                localUnprotectedItems.Clear();
                localUnprotectedItems = resultUnprotectedObjects;
                // The preview is sent after every pass, including retries, using only that pass's
                // results.
                await SendChatsMessagesPreviewAsync(cloudTask, mailbox, result, container);
            } while (++retryNumber <= _featureHelper.Configuration.Retries && localUnprotectedItems.Any());
        }
        catch (TeamsFolderNotFoundException)
        {
            // A missing Teams folder is logged rather than rethrown. The finally block still sends
            // any tokens collected so far.
            _featureHelper.Logger.Warning("Conversation for {Mailbox} not initialized", mailbox);
        }
        finally
        {
            await SendSynchronizationTokensAsync(processedSynchronizationTokens, cloudTask, _featureHelper);
        }
    }
    
    private async Task SendChatsMessagesPreviewAsync(
        IUserCloudTask taskDetails,
        string mailbox,
        List<ResultBackupMessage> messages,
        ProtectedObjectDetails chatRootContainer)
    {
        try
        {
            // With no messages, only the completion is logged, and the chat containers are never
            // listed.
            if (!messages.Any())
            {
                _featureHelper.Logger.Debug("'{FileType}' 'preview', action '{Action}', status 'completed' ", 
                    ProtectedObjectType.TeamsUserChatsContainerNormal, Office365ChangeType.None);
                return;
            }
            
            var userChatCache = new ConcurrentDictionary<string, Microsoft.Graph.User>();
            
            // Messages are matched to each child container when their ConversationId.UniqueId
            // equals the container's ExternalSourceId. Deleted results are excluded.
            await foreach (var chatContainer in _restService.GetProtectedObjectsChildrenWithVersionAsync(
                               chatRootContainer.Guid, token: taskDetails.CancellationSource.Token))
            {
                var chatEmailsTasks = messages
                    .Where(m => !m.Deleted && m.EmailMessage.ConversationId != null && m.EmailMessage.ConversationId.UniqueId == chatContainer.ExternalSourceId) 
                    .Select(async message =>
                    {
                        // The null-forgiving operators assume every matched message carries
                        // TeamsMetadata with a sender.
                        var messageMember = message.EmailMessage.TeamsMetadata!.From!;

                        Microsoft.Graph.User? userDetails = null;
                        // A cache hit skips Graph. A null result is not cached, so an unknown
                        // member is looked up again for each message. The tasks run concurrently,
                        // so one id can be requested more than once before it is cached.
                        if (messageMember.Id is not null && !userChatCache.TryGetValue(messageMember.Id, out userDetails))
                        {
                            var user = await GetUserDetailsAsync(messageMember.Id);
                            if (user != null) userChatCache[user.Id] = user;
                            userDetails = user;
                        }

                        // Name precedence is Graph DisplayName, then Graph Id, then the metadata
                        // DisplayName, then the metadata Id.
                        string? displayName = messageMember.DisplayName;
                        if (userDetails != null)
                            displayName = !string.IsNullOrEmpty(userDetails.DisplayName) ? userDetails.DisplayName : userDetails.Id;

                        return new TeamsMessage(displayName ?? messageMember.Id!, message.EmailMessage, message.Journaled, Body: message.EmailMessage.Body?.Text);

                    }).ToList();

                await Task.WhenAll(chatEmailsTasks);
                // Task.WhenAll has already completed every task, so reading Result does not block.
                var chatEmails = chatEmailsTasks.Select(c => c.Result).ToList();
                
                var chatsMessages = await GetUpToDateTeamsMessages(chatContainer.Guid, chatEmails, taskDetails.CancellationSource.Token);
                
                // Takes the 25 newest messages by DateTimeSent and reverses them to oldest-first.
                // For example, 30 merged messages yield the latest 25 in ascending order. The
                // logged count is the number of matched messages in this pass, not the preview
                // size.
                if (await _restService.SetMessagePreviewAsync(chatContainer.Guid, chatsMessages
                        .OrderByDescending(x => x.DateTimeSent).Take(25).Reverse().ToList(), taskDetails.CancellationSource.Token))
                {
                    _featureHelper.Logger.Debug("{FileType} '{ExternalSourceId}', action '{Action}', status '{Status}', messages '{Count}' ",
                        ProtectedObjectType.TeamsUserChatsContainerNormal, chatContainer.ExternalSourceId,
                        "preview", "completed", chatEmailsTasks.Count);
                }
            }
        }
        catch (TeamsFolderNotFoundException)
        {
            _featureHelper.Logger.Warning("Conversation for {Mailbox} not initialized", mailbox);
        }
        catch (Exception ex)
        {
            // Interrupting exceptions propagate. Any other exception is logged and recorded
            // against the mailbox, and the backup carries on.
            if (TaskStateHandler.ShouldInterruptTask(ex))
                throw;

            _featureHelper.Logger.ErrorWithSource(ex, "has thrown an exception", nameof(TeamsChannelMessageBackupFeature),
                nameof(SendChatsMessagesPreviewAsync));
            _featureHelper.ErrorHandler.SetError(mailbox, ex);
        }
    }

    private async Task<List<TeamsMessage>> GetUpToDateTeamsMessages(
        string chatContainerGuid,
        IEnumerable<TeamsMessage> currentChatEmails,
        CancellationToken cancellationToken)
    {
        var chatsMessages = new List<TeamsMessage>();
        
        // When the server has a stored preview, this pass's messages are merged into it. When it
        // has none, the newest 25 current messages, oldest-first, form the preview.
        var serverEmails = await _restService.GetMessagesPreviewAsync(chatContainerGuid, cancellationToken);
        
        if (serverEmails is not null)
        {
            UpdateExistingMessages(serverEmails, currentChatEmails);
            chatsMessages.AddRange(serverEmails);
        }
        else
        {
            chatsMessages.AddRange(currentChatEmails
                .OrderByDescending(x => x?.DateTimeSent).Take(25).Reverse());
        }

        return chatsMessages;
    }
    
    /// <summary>
    /// Each of the 25 newest source messages, taken oldest-first, either replaces the Body of the
    /// target entry with the same IdMessage or is appended. The target is not trimmed here; the
    /// caller trims it when it sets the preview.
    /// </summary>
    private static void UpdateExistingMessages(
        ICollection<TeamsMessage> targetList,
        IEnumerable<TeamsMessage> sourceList)
    {
        foreach (var chatEmail in sourceList.OrderByDescending(x=>x.DateTimeSent).Take(25).Reverse())
        {
            var existingMessage = targetList.FirstOrDefault(m => m.IdMessage == chatEmail.IdMessage);
            if (existingMessage != null)
            {
                existingMessage.Body = chatEmail.Body;
            }
            else
            {
                targetList.Add(chatEmail);
            }
        }
    }

    /// <summary>
    /// Any Graph failure, including a missing user, is swallowed and logged, and the method returns
    /// null so that callers fall back to metadata names. Callers here pass no token, so the request
    /// runs with CancellationToken.None.
    /// </summary>
    private async Task<User?> GetUserDetailsAsync(string id, CancellationToken? token = default)
    {
        try 
        {
            return await _graphProvider.GraphClient.Users[id].Request().GetAsync(token ?? CancellationToken.None);
        }
        catch
        {
            _featureHelper.Logger.Information("{TeamsMemberItem} '{Id}', Chat member not found", ProtectedObjectType.TeamsMemberItem, id);
        }

        return null;
    }

    private async Task SendSynchronizationTokensAsync(IReadOnlyDictionary<string, SynchronizationToken> synchronizationTokens, ICloudTask cloudTask,
        FeatureHelper featureHelper)
    {
        featureHelper.Logger.Verbose("Sending synchronization states {DictSynchronizationStates}", synchronizationTokens);
            
        // Tokens are serialized with ToString and sent as optional properties of the task via
        // PATCH. A failed send is only logged as an error and does not throw.
        if(await _restService.SendOptionalPropertiesAsync(cloudTask.Guid, synchronizationTokens
               .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString()), 
               HttpMethod.Patch, cloudTask.CancellationSource.Token))
        {
            featureHelper.Logger.Verbose("Agent has sent {SynchronizationStatesCount} synchronization states", synchronizationTokens.Count);
        }
        else
        {
            featureHelper.Logger.Error("Agent has not sent {SynchronizationStatesCount} synchronization states", synchronizationTokens.Count);
        }
    }
    
    /// <summary>
    /// ToLookup(...)[false] yields an empty sequence when everything was backed up, so the
    /// dictionary is empty and the retry loop stops. A missing id throws InvalidOperationException,
    /// and a duplicate id makes ToDictionary throw.
    /// </summary>
    private Dictionary<string, EmailMessage> GetUnprotectedObjects(ICollection<ResultBackupMessage> backupDriveItemsList)
    {
        return backupDriveItemsList
            .ToLookup(i => i.BackedUp)[false]
            .ToDictionary(kvp => kvp.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing id"),
                value => value.EmailMessage);
    }
    
    private Flow<DetailsBackupMessage, DetailsBackupMessage, NotUsed> DecorateChatWithActionFlow(ICloudTask cloudTask, FeatureHelper featureHelper)
    {
        // A parallelism of 1 keeps the stream in order and performs container lookups one at a
        // time.
        return Flow.Create<DetailsBackupMessage>().SelectAsync(1, DecorateChatAsync);

        async Task<DetailsBackupMessage> DecorateChatAsync(DetailsBackupMessage message)
        {
            // A deleted message without children gets the server container found by
            // ContainerExternalId attached as its only child, if that container exists.
            if (message.Deleted && message.Children == null)
            {
                var chartContainer = await featureHelper.RestService
                    .GetContainerAsync(cloudTask.Guid, message.ContainerExternalId, cloudTask.CancellationSource.Token);
                if(chartContainer != null)
                    message.Children = new[] { chartContainer };
            }

            // Every deleted message is forced to the Deleted action; all other messages keep their
            // existing action.
            message.Action = message.Deleted ? Office365ChangeType.Deleted : message.Action;
            
            return message;
        }
    }
}

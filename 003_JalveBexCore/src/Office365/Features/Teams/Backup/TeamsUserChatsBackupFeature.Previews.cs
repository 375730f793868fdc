/*
 * Builds the message previews stored for each Teams user chat, and supplies the Akka.Streams
 * stages used while backing those chats up. SendChatsMessagesPreviewAsync matches backed-up
 * messages to the child containers of a chat root. It resolves sender addresses through Graph with
 * a per-call cache, merges the result with the stored preview via GetUpToDateTeamsMessages and
 * UpdateExistingMessages, and uploads the newest 25 oldest-first. DecorateChatWithActionFlow flags
 * messages for a preview update from their chat's membership. SynchronizeContainersFlow batches
 * messages, fetches their chats, marks messages whose chat no longer exists, and records
 * synchronized containers in a dictionary shared across batches.
 */
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO.Feature;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using MimeKit;
using Serilog;
using User = Microsoft.Graph.User;
using System.Collections.Concurrent;
using System.Net.Http;

namespace JalveBex.Core.Office365.Features.Teams.Backup
{
    public partial class TeamsUserChatsBackupFeature : BackupFeatureBase, IBackupTask
    {
        /// <summary>
        /// Handles one chat container at a time. Errors are logged and recorded against the mailbox
        /// rather than thrown, unless TaskStateHandler says the task must be interrupted.
        /// </summary>
        private async Task SendChatsMessagesPreviewAsync(IUserCloudTask taskDetails, string mailbox,
            List<ResultBackupMessage> messages, ProtectedObjectDetails chatRootContainer)
        {
            try
            {
                // An empty list only logs completion; no REST or Graph call is made.
                if (!messages.Any())
                {
                    _featureHelper.Logger.Debug("'{FileType}' 'preview', action '{Action}', status 'completed' ",
                        ProtectedObjectType.TeamsMessage, Office365ChangeType.None);
                    return;
                }

                // Stores the lookup Task rather than the user, so concurrent lambdas for the same
                // sender await one Graph request; the cache lives only for this call.
                ConcurrentDictionary<string, Task<User?>> userChatCache = new();

                List<Task<TeamsMessage>> chatEmailsTasks;

                // Each child container's ExternalSourceId is compared with the messages'
                // ChannelId. Messages whose chat has no child container are never previewed.
                await foreach (
                    ProtectedObjectDetailsWithVersions chatContainer in _restService
                        .GetProtectedObjectsChildrenWithVersionAsync(chatRootContainer.Guid, null,
                            taskDetails.CancellationSource.Token))
                {
                    // The async Select starts every message's lookup at once, and ToList
                    // materializes the tasks so they are not restarted when enumerated again.
                    chatEmailsTasks = messages
                        .Where(message => message.TeamsEmail!.ChannelId == chatContainer.ExternalSourceId)
                        .Select(async message =>
                        {
                            TeamsMessage teamsMessage = message.TeamsEmail!;
                            ChatMessage? chatMessage = message.TeamsChatMessage;
                            // Only Graph chat messages of type Message with a user sender get
                            // FromChatMember set; any other message is returned with its
                            // TeamsEmail unchanged.
                            if (chatMessage != null)
                            {
                                if (chatMessage.MessageType == ChatMessageType.Message)
                                {
                                    string? senderUserId = chatMessage.From?.User?.Id;
                                    if (senderUserId != null)
                                    {
                                        // GetUserDetailsAsync returns null instead of throwing
                                        // when the user cannot be read, so a missing user falls
                                        // through to the fallback address below.
                                        User? chatMemberUser = await userChatCache
                                            .GetOrAdd(senderUserId,
                                                id => GetUserDetailsAsync(id, taskDetails.CancellationSource.Token));

                                        if (chatMemberUser?.Mail != null)
                                        {
                                            //set channel author email
                                            teamsMessage.FromChatMember = new MailboxAddress(chatMemberUser.DisplayName, chatMemberUser.Mail);
                                        }
                                        else
                                        {
                                            string? domain = mailbox.Split("@").Last();
                                            if (domain != null)
                                            {
                                                var decodeUsePrincipaNamer = chatMessage.From?.User?.DisplayName.MicrosoftUserIdentityDecode();

                                                if (decodeUsePrincipaNamer != null)
                                                {
                                                    teamsMessage.FromChatMember = new MailboxAddress(chatMessage.From?.User?.DisplayName,
                                                        decodeUsePrincipaNamer);
                                                }
                                                else
                                                {
                                                    teamsMessage.FromChatMember = new MailboxAddress(chatMessage.From?.User?.DisplayName,
                                                        $"{chatMessage.From?.User?.Id}@{domain}");
                                                }
                                            }

                                            // Logged whenever Graph supplied no mail, even when a
                                            // fallback address was set above.
                                            _featureHelper.Logger.Debug<ProtectedObjectType, string?, Office365ChangeType>(
                                                "{FileType} user '{UserId}', action '{Action}', status 'not found' ",
                                                ProtectedObjectType.TeamsMessage, chatMessage.From?.User?.Id,
                                                Office365ChangeType.None);
                                        }
                                    }
                                }
                            }

                            return teamsMessage;
                        }).ToList();

                    // Awaiting all tasks first means reading Result below does not block.
                    await Task.WhenAll(chatEmailsTasks);
                    // Merges this run's messages into the preview already stored for the chat.
                    List<TeamsMessage> currentMessagePreview = await GetUpToDateTeamsMessages(chatContainer.Guid,
                        chatEmailsTasks.Select(c => c.Result).ToList(),
                        taskDetails.CancellationSource.Token);
                    // Sorts by DateTimeSent descending, keeps 25 and reverses, so at most 25 are
                    // stored oldest-first: with send times 1..30 it keeps 6..30 ascending. The
                    // logged count is the chat's message count for this run, not the number
                    // uploaded.
                    if (await _restService.SetMessagePreviewAsync(chatContainer.Guid,
                            currentMessagePreview.OrderByDescending<TeamsMessage, long>(x => x.DateTimeSent).Take(25).Reverse()
                                .ToList(),
                            taskDetails.CancellationSource.Token))
                    {
                        _featureHelper.Logger.Debug(
                            "{FileType} '{ExternalSourceId}', action '{Action}', status '{Status}', messages '{Count}' ",
                            ProtectedObjectType.TeamsMessage, chatContainer.ExternalSourceId, "preview", "completed",
                            chatEmailsTasks.Count);
                    }
                }
            }
            catch (TeamsFolderNotFoundException)
            {
                // A missing conversation only logs a warning; nothing is recorded in the error
                // handler.
                _featureHelper.Logger.Warning("Conversation for {Mailbox} not initialized", mailbox);
            }
            catch (Exception e)
            {
                if (TaskStateHandler.ShouldInterruptTask(e))
                {
                    throw;
                }

                // Non-interrupting failures are recorded against the mailbox so the remaining work
                // can continue.
                _featureHelper.Logger.ErrorWithSource(e, "has thrown an exception", nameof(TeamsUserChatsBackupFeature),
                    nameof(SendChatsMessagesPreviewAsync));
                _featureHelper.ErrorHandler.SetError(mailbox, e);
            }
        }

        /// <summary>
        /// When a stored preview exists, it is updated in place and returned whole, which may
        /// exceed 25 entries; the caller trims it. With no stored preview, the newest 25 current
        /// messages are returned oldest-first.
        /// </summary>
        private async Task<List<TeamsMessage>> GetUpToDateTeamsMessages(string chatContainerGuid,
            IEnumerable<TeamsMessage> currentChatEmails, CancellationToken cancellationToken)
        {
            var chatsMessages = new List<TeamsMessage>();
            var previousChatEmails = await _restService.GetMessagesPreviewAsync(chatContainerGuid, cancellationToken);

            if (previousChatEmails != null)
            {
                UpdateExistingMessages(previousChatEmails, currentChatEmails);
                //Messages from previous preview are already reversed
                chatsMessages.AddRange(previousChatEmails);
            }
            else //For the first preview
            {
                chatsMessages.AddRange(currentChatEmails
                    .OrderByDescending(x => x?.DateTimeSent)
                    .Take(25)
                    .Reverse());
            }

            return chatsMessages;
        }

        /// <summary>
        /// Only the newest 25 source messages are applied. A message whose IdMessage is already in
        /// the target has just its Body replaced; any other is appended. targetList is mutated, so
        /// it must be a writable collection, and with duplicate ids only the first match is
        /// updated.
        /// </summary>
        private static void UpdateExistingMessages(ICollection<TeamsMessage> targetList,
            IEnumerable<TeamsMessage> sourceList)
        {
            foreach (var chatEmail in sourceList.OrderByDescending(x => x.DateTimeSent).Take(25).Reverse())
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
        /// Every exception from the Graph request is caught and logged at Information level, and
        /// null is returned so callers can fall back to other address sources.
        /// </summary>
        private async Task<User?> GetUserDetailsAsync(string id, CancellationToken? token = null)
        {
            try
            {
                var user = await _graphProvider.GraphClient.Users[id].Request().GetAsync(token ?? CancellationToken.None);
                return user;
            }
            catch
            {
                _featureHelper.Logger.Information("{TeamsMemberItem} '{Id}', Chat member not found", ProtectedObjectType.TeamsMember, id);
                return null;
            }
        }

        /// <summary>
        /// Send partial synchronization tokens.
        /// </summary>
        private async Task SendSynchronizationTokensAsync(
            IReadOnlyDictionary<string, SynchronizationToken> synchronizationTokens,
            ICloudTask cloudTask,
            FeatureHelper featureHelper)
        {
            // Send updated synchronization states.
            featureHelper.Logger.Verbose("Sending synchronization states {DictSynchronizationStates}",
                synchronizationTokens);
            // Token values are sent as strings in a PATCH of the task's optional properties; a
            // failed send is only logged and does not throw.
            if (await _restService.SendOptionalPropertiesAsync(
                    cloudTask.Guid,
                    synchronizationTokens.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString()),
                    HttpMethod.Patch,
                    cloudTask.CancellationSource.Token))
            {
                featureHelper.Logger.Verbose("Agent has sent {SynchronizationStatesCount} synchronization states",
                    synchronizationTokens.Count);
            }
            else
            {
                featureHelper.Logger.Error("Agent has not sent {SynchronizationStatesCount} synchronization states",
                    synchronizationTokens.Count);
            }
        }

        /// <summary>
        /// Keeps items whose BackedUp is false, keyed by the email's UniqueId. The lookup indexer
        /// yields an empty sequence when nothing is unbacked, giving an empty dictionary. A missing
        /// id throws InvalidOperationException, and a repeated UniqueId makes ToDictionary throw.
        /// </summary>
        private Dictionary<string, EmailMessage> GetUnprotectedObjects(ICollection<ResultBackupMessage> backupDriveItemsList)
        {
            return backupDriveItemsList
                .ToLookup(i => i.BackedUp)[false]
                .ToDictionary(kvp =>
                    {
                        return kvp.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing id");
                    },
                    value => value.EmailMessage);
        }

        /// <summary>
        /// Parallelism 1 processes one message at a time and keeps stream order, with one Graph
        /// request per message that has a UniqueId.
        /// </summary>
        Flow<DetailsBackupMessage, DetailsBackupMessage, Akka.NotUsed> DecorateChatWithActionFlow(ICloudTask cloudTask,
            FeatureHelper featureHelper) =>
            Flow.Create<DetailsBackupMessage>()
                .SelectAsync(1, async (DetailsBackupMessage chatMessageAndAction) =>
                {
                    if (chatMessageAndAction.TeamsEmail?.UniqueId == null)
                    {
                        // Graph fills in Members only when they are requested or expanded; the
                        // request below expands them so the member test can use them.
                        return chatMessageAndAction;
                    }

                    // Reads the chat through the signed-in user's chats with members expanded. A
                    // null response throws TeamsFolderNotFoundException, which fails this stream
                    // stage.
                    var chatMessage =
                        (await _graphProvider.GraphClient.Me.Chats[chatMessageAndAction.TeamsEmail.UniqueId].Request().Expand("members").GetAsync(
                            cloudTask.CancellationSource.Token)) ?? throw new TeamsFolderNotFoundException(chatMessageAndAction.TeamsEmail.UniqueId);

                    // A chat counts as one with a second participant only if it is one-on-one or a
                    // meeting, has exactly two members, and its first member's email equals the
                    // message sender's address. Any other chat has UpdatePreview set on the
                    // message.
                    bool isSecondParticipant = chatMessage is { ChatType: ChatType.OneOnOne or ChatType.Meeting } &&
                                               chatMessage.Members?.Count == 2 &&
                                               (chatMessage.Members?.ToList().FirstOrDefault() as AadUserConversationMember)?.Email ==
                                               chatMessageAndAction.TeamsEmail.FromChatMember?.Address;

                    if (!isSecondParticipant)
                    {
                        // The message's Teams part carries the flag.
                        chatMessageAndAction.TeamsEmail.UpdatePreview = true;
                    }

                    return chatMessageAndAction;
                });

        /// <summary>
        /// Groups up to 25 messages per batch and handles one batch at a time. SelectMany flattens
        /// the batches again, so downstream sees single messages in their original order, some
        /// possibly replaced.
        /// </summary>
        Flow<DetailsBackupMessage, DetailsBackupMessage, Akka.NotUsed> SynchronizeContainersFlow(ICloudTask cloudTask,
            IReadOnlyCollection<ProtectedObjectDetails> containers,
            ConcurrentDictionary<string, ProtectedObjectDetails> synchronizedContainers) =>
            Flow.Create<DetailsBackupMessage>()
                .Grouped(25)
                .SelectAsync(1, async teamsMessages =>
                {
                    var teamsMessagesList = teamsMessages.ToList();
                    // The lookup keys give each distinct ChannelId once; null ids and
                    // CHAT_ID_WITH_SELF are excluded, so those messages pass through without a
                    // chat request.
                    var teamChatsIds = teamsMessagesList.Where(message => message != null).ToLookup(k => k.TeamsEmail?.ChannelId).Select(x=> x.Key)
                        .Where(w => w is not (null or CHAT_ID_WITH_SELF))
                        .ToList();

                    // Chats are requested one after another, one Graph call per chat id in the
                    // batch.
                    var chats = await teamChatsIds
                        .ToAsyncEnumerable()
                        .SelectAwait(async chat =>
                        {
                            try
                            {
                                return await _graphProvider.GraphClient.Chats[chat].Request().Expand("members").GetAsync(cloudTask.CancellationSource.Token);
                            }
                            catch (ServiceException ex) when (ex.IsMatch("NotFound"))
                            {
                                // On NotFound, every message of this chat in the batch is replaced
                                // with a copy carrying TeamsChatNotFoundForMessageException, so
                                // later stages can handle them per message. Other exceptions
                                // propagate and fail the stream.
                                int counter = 0;

                                for (int i = 0; i < teamsMessagesList.Count; i++)
                                {
                                    var message = teamsMessagesList[i];

                                    if (message.TeamsEmail?.ChannelId == chat)
                                    {
                                        counter++;

                                        teamsMessagesList[i] = new DetailsBackupMessage(message.EmailMessage, message.Action,
                                            message.AttachmentsInformation, message.Guid,
                                            message.MetadataResponse, message.MessageCalendarMethod,
                                            new TeamsChatNotFoundForMessageException(ex.Message, ex), message.TeamsEmail,
                                            message.ParentGuid, message.TeamsChatMessage);
                                    }
                                }

                                _featureHelper.Logger.Warning("{Message}, count: {Count}", ex.Message, counter);

                                // This null is dropped from the chat list before the backup items
                                // are built.
                                return null;
                            }
                        })
                        .ToListAsync(cloudTask.CancellationSource.Token);

                    // Known containers for this batch's chats, plus the container named
                    // "userChats", are passed as the existing set for synchronization.
                    var existingContainers = containers.Where(details =>
                        teamChatsIds.Contains(details.ExternalSourceId) ||
                        details.Name == "userChats").ToList();

                    // Each fetched chat becomes a BackupItem keyed by its Id and versioned by
                    // LastUpdatedDateTime in Unix milliseconds; a chat without that time throws.
                    var backupItems = chats.Where(x => x != null).Select(x =>
                        {
                            ArgumentNullException.ThrowIfNull(x);

                            return new BackupItem<Chat>(
                                x,
                                a => a.Id,
                                a =>
                                {
                                    if (a.LastUpdatedDateTime is null)
                                    {
                                        throw new InvalidOperationException("Missing LastUpdatedDateTime");
                                    }

                                    return a.LastUpdatedDateTime.Value.ToUnixTimeMilliseconds();
                                });
                        })
                        .ToList()
                        .AsReadOnly();

                    foreach (var container in await SynchronizeContainersAsync(existingContainers, backupItems,
                                 cloudTask, "userChats",
                                 ProtectedObjectType.TeamsUserChat, CreateMetadata))
                    {
                        // TryAdd keeps the first container seen for an ExternalSourceId; later
                        // batches do not overwrite it in the shared dictionary.
                        synchronizedContainers.TryAdd(container.ExternalSourceId, container);
                    }

                    // Returns the batch list, including any messages replaced after a NotFound,
                    // rather than the original grouping.
                    return teamsMessagesList;
                }).SelectMany(a => a);
    }
}

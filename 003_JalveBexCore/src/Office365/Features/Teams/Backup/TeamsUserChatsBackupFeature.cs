/*
 * Backs up one user's Microsoft Teams chat messages. BackupChatsAsync first checks whether the
 * protected Teams API is usable for the user. If it is not, the method either throws, when a
 * feature toggle demands that API, or falls back to the Exchange-based backup. Otherwise it
 * restores a "userChats" container and chooses the containers to sync, skipping sync tokens when a
 * full backup is forced. It then syncs one container per chat and streams every chat message
 * through Akka Streams stages for progress, action decoration, container sync, processing and
 * finishing, before sending a preview of the collected results.
 */
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO.Feature;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.FeatureToggles;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Features.Teams.Helper;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Teams.Backup
{
    /// <summary>
    /// Backup user chats and attachments.
    /// </summary>
    public class TeamsUserChatsBackupFeature : BackupFeatureBase, IBackupTask
    {
        /// <summary>
        /// Assigned a new runner, built with the logger and 25, on every BackupChatsAsync call that
        /// takes the protected-API path; being an instance field, it is shared by all calls on one
        /// instance.
        /// </summary>
        private ParallelRunner<DetailsBackupMessage, StageBackupMessage> _saveFilesToFileSystemParallelRunner;

        private readonly IMSGraphProvider _graphProvider;

        private readonly IPublicCloudRestService _cloudService;

        private readonly IFeatureToggleManager _featureToggleManager;

        /// <summary>
        /// Id of a user's chat with themself; GetChatItemsAsync drops this chat, so it gets neither
        /// a container nor backed-up messages.
        /// </summary>
        private const string CHAT_ID_WITH_SELF = "48:notes";

        public TeamsUserChatsBackupFeature(
            IMSGraphProvider graphProvider,
            IPublicCloudRestService cloudService,
            FeatureHelper featureHelper,
            IStageProvider stageProvider,
            IFeatureToggleManager featureToggleManager) : base(stageProvider, featureHelper, cloudService)
        {
            _graphProvider = graphProvider;

            _cloudService = cloudService;

            _featureToggleManager = featureToggleManager;
        }

        public async Task BackupChatsAsync(IUserCloudTask cloudTask, ProtectedObjectDetails restoredTeamContainer, IEWSProviderLegacy ewsProviderLegacy, string mailbox)
        {
            // Only the protected-API path below uses Graph chats directly; the other branch
            // returns after the Exchange backup.
            if (!await TeamsFeatureHelper.CheckIfTeamsUserProtectedApiSupportedAsync(cloudTask.UserExternalSourceId, _graphProvider, _featureHelper, cloudTask.CancellationSource.Token))
            {
                // With this toggle on, the Exchange fallback is forbidden and the backup fails
                // with TeamsProtectedApiRequired instead.
                if (_featureToggleManager.IsEnable(FeatureToggleId.SoftDeleteAlwaysUseTeamsProtectedApi))
                {
                    throw new TeamsProtectedApiRequired();
                }

                await BackupChatsViaExchangeAsync(cloudTask, restoredTeamContainer, ewsProviderLegacy, mailbox);

                return;
            }

            // Created before the try block so the finally block can pass it to
            // SendSynchronizationTokensAsync even when an earlier step throws.
            var processedSynchronizationTokens = new Dictionary<string, SynchronizationToken>();

            _saveFilesToFileSystemParallelRunner = new ParallelRunner<DetailsBackupMessage, StageBackupMessage>(_featureHelper.Logger, 25);

            try
            {
                // For example, user guid "abc" gives "abc,teamsChatMessages"; this string both
                // identifies the restored container and derives the local sync-state key.
                var chatsGuid = $"{cloudTask.UserGuid},teamsChatMessages";

                var container = await _featureHelper.RestoreContainerAsync(cloudTask, restoredTeamContainer, "userChats", ProtectedObjectType.Channel, chatsGuid);

                IReadOnlyDictionary<string, SynchronizationToken> synchronizationTokens;

                // A forced full backup ignores saved state: the empty dictionary makes the lookup
                // below fall back to null.
                if (cloudTask.Options.ForceFullBackup)
                {
                    synchronizationTokens = new Dictionary<string, SynchronizationToken>();
                }
                else
                {
                    synchronizationTokens = LoadSynchronizationStates(cloudTask, _featureHelper, container);
                }

                var synchronizationToken = GetSynchronizationToken(synchronizationTokens, LocalSynchronizationStateKey(chatsGuid), null);

                // A full backup works only against the root container; an incremental one takes
                // the already synchronized child containers that are not marked deleted.
                var containers = cloudTask.Options.ForceFullBackup ?
                                 new List<ProtectedObjectDetails> { container } :
                                 await _featureHelper.GetSynchronizedContainersAsync(container, ProtectedObjectType.Channel, token: cloudTask.CancellationSource.Token)
                                                                    .Where(c => !c.Deleted)
                                                                    .ToListAsync();

                // Keyed by ExternalSourceId, which for these containers is the chat id; a
                // concurrent dictionary because both container sync and the stream stages read or
                // add entries.
                var synchronizedContainers = new ConcurrentDictionary<string, ProtectedObjectDetails>();

                // The full chat list is fetched here for container sync;
                // GetSynchronizeMessagesAsync fetches the chat list again on its own.
                var teamChats = await GetChatItemsAsync(cloudTask.UserExternalSourceId, cloudTask.CancellationSource.Token).ToListAsync();

                await SynchronizeContainersAsync(cloudTask, teamChats, containers, synchronizedContainers);

                // Stage order matters: progress is counted first, each message is decorated with
                // its action, and its chat container must exist in synchronizedContainers before
                // ProcessMessageFlow writes the message.
                var messages = await Source.From(GetSynchronizeMessagesAsync(cloudTask.UserExternalSourceId, cloudTask, false, cloudTask.CancellationSource.Token)
                                                        .ToEnumerable())

                                           // Decorate progress indication
                                           .Via(Flow.Create<DetailsBackupMessage>()
                                                    .Select(x =>
                                                     {
                                                         // Advances task progress by one item for each
                                                         // message that enters the stream, before any later
                                                         // stage can fail on it.
                                                         _featureHelper.SetProgress(cloudTask, restored1ItemOfTotal: 1);

                                                         return x;
                                                     }))

                                            // Decorate detailed information using action
                                            .Via(DecorateChatWithActionFlow(cloudTask, _featureHelper))

                                            // Create containers for messages if required (synchronizedContainer)
                                            .Via(SynchronizeContainersFlow(cloudTask, containers, synchronizedContainers))

                                            // Write to file system and send to selridor
                                            .Via(ProcessMessageFlow(cloudTask, _featureHelper, ewsProviderLegacy, synchronizedContainers, true))

                                           .Via(FinishFlow(cloudTask, _featureHelper))

                                           .RunWith(Sink.Seq<ResultBackupMessage>(), _featureHelper.ActorMaterializer);

                // Runs only after the whole stream has completed, with every ResultBackupMessage
                // materialized into one list.
                await SendChatsMessagesPreviewAsync(cloudTask, mailbox, messages.ToList(), container);
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so collected sync tokens are
                // always sent.
                await SendSynchronizationTokensAsync(processedSynchronizationTokens, cloudTask, _featureHelper);
            }
        }

        private async Task SynchronizeContainersAsync(IUserCloudTask taskDetails, IList<Chat> teamChats, IReadOnlyCollection<ProtectedObjectDetails> containers, ConcurrentDictionary<string, ProtectedObjectDetails> synchronizedContainers)
        {
            // Only ids are kept; GetCloudChatsAsync fetches each chat again by id with its members
            // expanded.
            var chatsIds = teamChats.Select(c => c.Id).ToList();

            var cloudTeamsChannels = (await GetCloudChatsAsync(taskDetails, chatsIds))
                                    .Where(c => c != null)
                                    .Select(c => new BackupItem<Chat>(id: c.Id, name: c.Topic ?? "chat", itemCreateDateTime: c.CreatedDateTime.Value, createDateTime: c.CreatedDateTime.Value, lastModificationDateTime: c.LastUpdatedDateTime.Value, data: c, email: $"{c.Id}@unq.gbl.spaces.skype.com"))
                                    .ToList()
                                    .AsReadOnly();

            foreach (var container in await SynchronizeContainersAsync(containers, cloudTeamsChannels, taskDetails, "userChats", ProtectedObjectType.Channel, CreateMetadata))
            {
                // TryAdd keeps the first container for a given external id and silently ignores
                // later duplicates.
                synchronizedContainers.TryAdd(container.ExternalSourceId, container);
            }
        }

        private async Task<IList<Chat>> GetCloudChatsAsync(IUserCloudTask taskDetails, List<string> chatIds)
        {
            // Chats are requested one at a time, in list order, each as a separate Graph request.
            return await chatIds.ToAsyncEnumerable()
                                .SelectAwait(async chatId => await _graphProvider.GraphClient.Chats[chatId].Request().Expand("members").GetAsync(taskDetails.CancellationSource.Token))
                                .ToListAsync(taskDetails.CancellationSource.Token);
        }

        private async IAsyncEnumerable<DetailsBackupMessage> GetSynchronizeMessagesAsync(string uid, IUserCloudTask cloudTask, bool privateChannel = false, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token = default)
        {
            var chatIds = await GetChatItemsAsync(uid, token).Select(c => c.Id).ToListAsync(token);

            foreach (var chatId in chatIds)
            {
                // The counter is reset for each chat; the condition i++ < 1000 passed to
                // GetAllAsync holds while i runs from 0 to 999.
                var i = 0;

                // The task options adjust the request's filter query before paging starts.
                await foreach (var message in _graphProvider.GraphClient.Chats[chatId].Messages.Request().UpdateFilterQueryParameter(cloudTask.Options).GetAllAsync(token, checkCondition: (details) => i++ < 1000))
                {
                    // Each message is converted, including a Graph user lookup, before it is
                    // yielded, so messages reach the stream one by one in chat order.
                    yield return await ToDetailsBackupMessageAsync(cloudTask, message, privateChannel);
                }
            }
        }

        private async Task<DetailsBackupMessage> ToDetailsBackupMessageAsync(ICloudTask cloudTask, ChatMessage message, bool privateChannel)
        {
            var teamsMessage = MessageHelper.CreateTeamsMessage(message);

            teamsMessage.HasAttachments = message.HasAttachments();
            // Attachment metadata is collected only when the message has attachments; otherwise
            // the list stays null.
            teamsMessage.AttachmentOriginalUrls = teamsMessage.HasAttachments ? GetAttachmentInformationItems(message) : null;
            teamsMessage.Folder = privateChannel ? LocationNames.FolderNameUserChatsPrivateChannel : LocationNames.FolderNameUserChats;
            teamsMessage.VirtualUser = cloudTask.VirtualUser;

            // A missing created or modified time falls back to the current UTC time.
            var details = new DetailsBackupMessage(message.CreatedDateTime ?? DateTime.UtcNow, message.LastModifiedDateTime ?? DateTime.UtcNow, teamsMessage, privateChannel, teamsMessage.HasAttachments);

            await FillUserDetails(details, message, cloudTask.CancellationSource.Token);

            return details;
        }

        private async Task FillUserDetails(DetailsBackupMessage details, ChatMessage chatMessage, CancellationToken token = default)
        {
            // The sender fields below are written into TeamsEmail, so a message without it is
            // rejected at once.
            ArgumentNullException.ThrowIfNull(details.TeamsEmail, "details.TeamsEmail");

            // Senders other than Azure AD users get a fixed placeholder name and initials without
            // any Graph lookup.
            if (details.TeamsEmail.SenderUserType != UserType.AadUser)
            {
                details.TeamsEmail.DisplayName = "Remote user";
                details.TeamsEmail.Initials = "RU";

                return;
            }

            try
            {
                var user = await _graphProvider.GraphClient.Users[details.TeamsEmail.SenderId].Request().GetAsync(token);

                details.TeamsEmail.DisplayName = user.DisplayName;

                if (user.GivenName != null && user.Surname != null)
                {
                    // For example, given name "Ana" and surname "Lee" give "AL".
                    details.TeamsEmail.Initials = $"{user.GivenName[0]}{user.Surname[0]}";

                    return;
                }

                var firstName = user.DisplayName.Split(" ").First();

                var lastName = user.DisplayName.Split(" ").Last();

                // For example, "Ana Maria Lee" gives first "Ana" and last "Lee", so "AL"; a
                // one-word name such as "Ana" gives just "A".
                var initialName = user.DisplayName.Split(" ").Length == 1 ? $"{firstName[0]}" : $"{firstName[0]}{lastName[0]}";

                details.TeamsEmail.Initials = initialName;
            }
            catch (ServiceException e) when (e.IsMatch("Request_ResourceNotFound"))
            {
                // When Graph no longer finds the user, the name stored on the message is used
                // instead. For example, "ana lee" becomes "AL" after ToUpper, while a one-word
                // "Ana" yields "AA" because its first and last words are the same.
                var firstName = chatMessage.From.User!.DisplayName.Split(" ").First();

                var lastName = chatMessage.From.User!.DisplayName.Split(" ").Last();

                details.TeamsEmail.DisplayName = chatMessage.From.User!.DisplayName;

                details.TeamsEmail.Initials = $"{firstName[0]}{lastName[0]}".ToUpper();
            }
        }

        private async IAsyncEnumerable<Chat> GetChatItemsAsync(string userId, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token = default)
        {
            var i = 0;

            // The condition holds for the first 1000 evaluations; the self chat is filtered out
            // only after it is fetched, so it still counts toward those evaluations.
            await foreach (var chat in _graphProvider.GraphClient.Users[userId].Chats.Request().Expand("members").GetAllAsync(token, checkCondition: (chat) => i++ < 1000))
            {
                if (chat.Id != CHAT_ID_WITH_SELF)
                {
                    yield return chat;
                }
            }
        }

        private static List<AttachmentInformation> GetAttachmentInformationItems(ChatMessage message)
        {
            // Each attachment keeps its id, URL and content type, and the second constructor
            // argument is always 0.
            return message.Attachments.Select(attachment => new AttachmentInformation(attachment.Name, 0) { Id = attachment.Id, ContentUrl = attachment.ContentUrl, ContentType = attachment.ContentType }).ToList();
        }
    }
}

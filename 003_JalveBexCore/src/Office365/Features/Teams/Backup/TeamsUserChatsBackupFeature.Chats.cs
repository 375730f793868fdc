/*
 * Backs up one user's Teams chats along one of two routes. When the Teams protected API is
 * supported for the user, chats are listed and their messages read through Microsoft Graph delta
 * queries; otherwise the messages are read from the Teams data folder of the user's Exchange
 * mailbox. Both routes restore a chats container, load stored synchronization tokens unless a full
 * backup is forced, and push every message through the same Akka stream of decorate,
 * container-synchronize, process and finish flows. They then send previews of the results and, in
 * a finally block, send the synchronization tokens gathered. The parallel runner field is
 * recreated by each entry point, and the Graph route keeps its latest delta state in the class's
 * _synchronizationToken field.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO.Feature;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Constants;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using EmailMessage = JalveBex.Core.Office365.DTO.EWS.EmailMessage;

namespace JalveBex.Core.Office365.Features.Teams.Backup;

public partial class TeamsUserChatsBackupFeature : BackupFeatureBase, IBackupTask
{
    private readonly IMSGraphProvider _graphProvider;
    /// <summary>
    /// Also handed to the base constructor.
    /// </summary>
    private readonly IPublicCloudRestService _cloudService;

    /// <summary>
    /// Recreated at the start of each backup route, so a run never reuses the runner of an earlier
    /// call.
    /// </summary>
    private ParallelRunner<DetailsBackupMessage, StageBackupMessage>
        _saveFilesToFileSystemParallelRunner;

    /// <summary>
    /// Id of the user's self-notes chat; both Graph chat enumerations below skip it.
    /// </summary>
    private const string CHAT_ID_WITH_SELF = "48:notes";

    public TeamsUserChatsBackupFeature(IMSGraphProvider graphProvider,
        IPublicCloudRestService cloudService,
        FeatureHelper featureHelper,
        IStageProvider stageProvider) : base(stageProvider,
        featureHelper, cloudService)
    {
        _graphProvider = graphProvider;
        _cloudService = cloudService;
    }

    #region Chats

    /// <summary>
    /// Entry point: chooses the Graph or Exchange route, then on the Graph route synchronizes chat
    /// containers before streaming messages, so the container dictionary is filled before any
    /// message reaches the flows.
    /// </summary>
    public async Task BackupChatsAsync(IUserCloudTask cloudTask, ProtectedObjectDetails restoredTeamContainer,
        IEWSProvider ewsProvider, string mailbox)
    {
        // When the check fails the whole backup goes through Exchange, and nothing below runs.
        if (!await TeamsFeatureHelper.CheckIfTeamsUserProtectedApiSupportedAsync(cloudTask.UserExternalSourceId,
                _graphProvider, _featureHelper, cloudTask.CancellationSource.Token))
        {
            await BackupChatsViaExchangeAsync(cloudTask, restoredTeamContainer, ewsProvider, mailbox);
            return;
        }

        // The chats' delta links that the messages' pages end with are added to this dictionary;
        // the finally block sends them.
        var processedSynchronizationTokens = new Dictionary<string, SynchronizationToken>();
        _saveFilesToFileSystemParallelRunner = new ParallelRunner<DetailsBackupMessage, StageBackupMessage>(
            _featureHelper.Logger, 25);
        try
        {
            // This id names the user's chats container and also forms the container-level
            // synchronization key below.
            var chatsGuid = $"{cloudTask.UserGuid},teamsChatMessages";
            var container = await _featureHelper.RestoreContainerAsync(cloudTask, restoredTeamContainer,
                "userChats", ProtectedObjectType.TeamsUserChat, chatsGuid);

            // A forced full backup ignores stored tokens, so every chat starts a fresh delta
            // query.
            var loadedSynchronizationTokens = cloudTask.Options.ForceFullBackup
                ? new Dictionary<string, SynchronizationToken>()
                : LoadSynchronizationStates(cloudTask, _featureHelper, container);

            // The returned token is discarded. Message paging below reads each chat's own token.
            GetSynchronizationToken(loadedSynchronizationTokens, LocalSynchronizationStateKey(chatsGuid));

            // A full backup passes on only the root container, so previously synchronized chat
            // containers are not loaded; otherwise deleted ones are dropped.
            var containers = cloudTask.Options.ForceFullBackup
                ? [container]
                : await _featureHelper.GetSynchronizedContainersAsync(container, ProtectedObjectType.TeamsUserChat,
                        null, FilterObjects.OnlyOriginals, cloudTask.CancellationSource.Token)
                    .Where(c => !c.Deleted)
                    .ToListAsync(CancellationToken.None);
            var synchronizedContainers = new ConcurrentDictionary<string, ProtectedObjectDetails>();

            // GetChatItemsAsync returns only group chats, each with its members, and they are all
            // gathered before container synchronization starts.
            var chats = await GetChatItemsAsync(cloudTask.UserExternalSourceId, cloudTask.CancellationSource.Token)
                .ToListAsync();
            // Fills synchronizedContainers keyed by chat id; the stream flows below are handed the
            // same dictionary.
            await SynchronizeContainersAsync(cloudTask, chats, containers, synchronizedContainers);

            // ToEnumerable drives the async message walk from the stream source, so
            // processedSynchronizationTokens gains each chat's delta link as that chat's pages are
            // used up.
            var results = (await Source
                .From(GetSynchronizeMessagesAsync(cloudTask.UserExternalSourceId,
                    cloudTask, loadedSynchronizationTokens, processedSynchronizationTokens, false,
                    cloudTask.CancellationSource.Token).ToEnumerable())
                .Via(Flow.Create<DetailsBackupMessage>()
                    .Select(x =>
                    {
                        // Counts one object per message as it arrives, since the total is not
                        // known in advance.
                        _featureHelper.SetProgress(cloudTask, totalObjects: 1);
                        return x;
                    }))
                .Via(DecorateChatWithActionFlow(cloudTask, _featureHelper))
                .Via(SynchronizeContainersFlow(cloudTask, containers, synchronizedContainers))
                .Via(ProcessMessageFlow(cloudTask, _featureHelper, ewsProvider, synchronizedContainers, teamsApiSupported: true))
                .Via(FinishFlow(cloudTask, _featureHelper))
                .RunWith(Sink.Seq<ResultBackupMessage>(), _featureHelper.ActorMaterializer)).ToList();

            // Previews are sent once, after the stream has produced every result.
            await SendChatsMessagesPreviewAsync(cloudTask, mailbox, results, container);
        }
        finally
        {
            // Runs even on failure, so the delta links of chats fully walked before an error are
            // still saved.
            await SendSynchronizationTokensAsync(processedSynchronizationTokens, cloudTask, _featureHelper);
        }
    }

    /// <summary>
    /// Fetches each chat by id one request at a time with its members expanded, keeping the order
    /// of chatIds.
    /// </summary>
    private async Task<IList<Chat>> GetCloudChatsAsync(IUserCloudTask taskDetails, List<string> chatIds)
    {
        return await chatIds.ToAsyncEnumerable().SelectAwait(async chatId =>
                await _graphProvider.GraphClient.Chats[chatId].Request().Expand("members")
                    .GetAsync(taskDetails.CancellationSource.Token))
            .ToListAsync(taskDetails.CancellationSource.Token);
    }
    #endregion

    #region Messages

    /// <summary>
    /// Walks every chat of the user page by page, and for each chat walks its message delta pages.
    /// It yields one backup message per chat message and skips the self-notes chat. The last delta
    /// or next-link seen is kept in _synchronizationToken; a chat whose delta link an earlier run
    /// stored goes on from it, and the delta link it ends with is kept for the next run.
    /// </summary>
    private async IAsyncEnumerable<DetailsBackupMessage> GetSynchronizeMessagesAsync(string uid, IUserCloudTask cloudTask,
        IReadOnlyDictionary<string, SynchronizationToken> loadedSynchronizationTokens,
        IDictionary<string, SynchronizationToken> processedSynchronizationTokens,
        bool privateChannel = false, [EnumeratorCancellation] CancellationToken token = new CancellationToken())
    {
        if (cloudTask == null)
        {
            throw new ArgumentNullException(nameof(cloudTask));
        }

        // Graph pages are capped at 50 items here; the configured size is clamped into 1..50, so 0
        // becomes 1 and 200 becomes 50.
        const int maxPageSize = 50;
        var pageSize = Math.Clamp(cloudTask.Options.BackupPageSize,
            1, maxPageSize);

        // Only ids are selected and no chat type filter is applied, so this walk covers every chat
        // of the user, one-on-one ones included.
        var chatsRequest = _graphProvider.GraphClient.Users[uid]
            .Chats.Request()
            .Select("id")
            .Top(pageSize);
        var chatsPage = await chatsRequest.GetAsync(token);
        Logger.Information("Page received {Teams}.", chatsPage.Count);

        do
        {
            foreach (var chat in chatsPage)
            {
                if (chat.Id == CHAT_ID_WITH_SELF)
                {
                    continue;
                }
                // Records the chat being worked on before its messages are read.
                _featureHelper.UpdateLastProcessedObject(cloudTask, chat.Id);

                // One key per user and chat, so each chat keeps its own delta state between runs.
                var localSynchronizationKey = $"{LOCAL_SYNCHRONIZATION_STATE_KEY}{uid}/teamsChatMessages/{chat.Id}";
                // A stored, set token holds a full delta link and is replayed as is; otherwise a
                // new delta query starts from the beginning with the clamped page size.
                IChatMessageDeltaRequest nextPageRequest =
                    GetSynchronizationToken(loadedSynchronizationTokens, localSynchronizationKey) is { IsSet: true } stored
                        ? new ChatMessageDeltaRequest(stored.DeltaToken, _graphProvider.GraphClient, null)
                        : _graphProvider.GraphClient.Users[uid]
                            .Chats[chat.Id].Messages.Delta()
                            .Request()
                            .Top(pageSize);

                do
                {
                    var chatsMessagesPage = await nextPageRequest.GetAsync(token);

                    if (chatsMessagesPage.AdditionalData != null)
                    {
                        // A page carrying the delta token key is the last page of the chat; a link
                        // containing "changeType" is kept with isSet false, so it is never stored
                        // for the next run.
                        if (chatsMessagesPage.AdditionalData.ContainsKey(EXCHANGE_SYNCHRONIZATION_DELTA_TOKEN))
                        {
                            var value = chatsMessagesPage.AdditionalData[EXCHANGE_SYNCHRONIZATION_DELTA_TOKEN]
                                .ToString();
                            if (value != null)
                            {
                                _synchronizationToken = new SynchronizationToken(
                                    localSynchronizationKey,
                                    value,
                                    isSet: !value.Contains("changeType")
                                );
                            }
                        }
                        else
                        {
                            // Middle pages only record their next link as an unset token, which
                            // marks progress but is never stored.
                            _synchronizationToken = new SynchronizationToken(
                                localSynchronizationKey,
                                chatsMessagesPage.NextPageRequest.GetHttpRequestMessage().RequestUri.AbsoluteUri,
                                false
                            );
                        }
                    }

                    foreach (var message in chatsMessagesPage)
                    {
                        // Messages are yielded one by one, so the consumer can process a page
                        // before the next one is requested.
                        yield return await ToDetailsBackupMessageAsync(cloudTask, message, privateChannel);
                    }

                    nextPageRequest = chatsMessagesPage.NextPageRequest;
                } while (nextPageRequest != null);

                // _synchronizationToken is shared across chats, so the key check stops a previous
                // chat's delta link from being stored under this chat when this chat's pages set
                // none.
                if (_synchronizationToken is { IsSet: true } && _synchronizationToken.ObjectId == localSynchronizationKey)
                {
                    processedSynchronizationTokens[localSynchronizationKey] = _synchronizationToken;
                }
            }

            // The chat walk ends when there is no next page or the next page is empty.
            chatsRequest = chatsPage.NextPageRequest;
            chatsPage = await (chatsPage.NextPageRequest?.GetAsync(token) ??
                               Task.FromResult<IUserChatsCollectionPage>(null));
            if (chatsPage != null)
            {
                Logger.Information("Page received {Teams}.", chatsPage.Count);
            }
        } while (chatsRequest != null && chatsPage?.Count > 0);
    }
    
    /// <summary>
    /// Maps a Graph chat message to the backup DTO, as a message of its chat (the chat id stands as
    /// its channel): its body with the chat's hosted images and attachments, the sender's details.
    /// Times fall back to "now" when Graph gives none; a message deleted at the source is a delete.
    /// </summary>
    private async Task<DetailsBackupMessage> ToDetailsBackupMessageAsync(ICloudTask cloudTask,
            ChatMessage message, bool privateChannel)
    {
        // One timestamp serves every missing Graph time, so sent, received and modified agree when
        // all are absent.
        var deliveryTime = DateTime.UtcNow;
        // Body preparation errors come back as a value and travel on the DTO instead of stopping
        // the stream.
        var (body, exception) = await TeamsFeatureHelper.PrepareMessageBodyAsync(_graphProvider, cloudTask, message,
            _featureHelper, privateChannel, cloudTask.CancellationSource.Token);
        // Content types are compared in lower case and empty ones are ignored.
        var types = (from m in message.Attachments
            where string.IsNullOrEmpty(m.ContentType) == false
            select m.ContentType.ToLower()).ToList();
        // A code snippet or announcement card marks the message as "channel"; any other message is
        // "chat".
        var chatType = types.Contains("application/vnd.microsoft.card.codesnippet") ||
                       types.Contains("application/vnd.microsoft.card.announcement")
            ? "channel"
            : "chat";
        // Chat messages reuse the email message shape, with the message id standing as the email
        // id.
        var details = new DetailsBackupMessage(
            new EmailMessage
            {
                Id = message.Id,
                DateTimeSent = message.CreatedDateTime?.UtcDateTime ?? deliveryTime,
                DateTimeReceived = message.CreatedDateTime?.UtcDateTime ?? deliveryTime,
                LastModifiedTime = message.LastModifiedDateTime?.UtcDateTime ?? deliveryTime,
                HasAttachments = message.Attachments?.Any() == true,
                Subject = message.Subject,
                Body = body
            },
            message.DeletedDateTime.HasValue ? Office365ChangeType.Delete : Office365ChangeType.None,
            GetAttachmentInformationItems(message),
            exception: exception,
            teamsEmail: new TeamsEmail
            {
                ChannelId = message.ChatId,
                ChannelType = chatType,
                MessageId = message.Id,
                ParentMessageId = message.ReplyToId,
                Subject = message.Subject,
                Body = body,
                SenderId = ((IdentitySet)message.From)?.User?.Id,
                SenderUserType = UserType.AadUser,
                ExternalApi = ExternalApiType.Graph
            },
            teamsChatMessage: message);

        // SenderUserType was just set to AadUser, so this call always takes the Graph user lookup
        // branch for these messages.
        await FillUserDetails(details, message);
        return details;
    }

    /// <summary>
    /// Sets display name and initials on TeamsEmail, which must not be null. It is called here
    /// without a token, so the lookup cannot be cancelled.
    /// </summary>
    private async Task FillUserDetails(DetailsBackupMessage details, ChatMessage chatMessage,
        CancellationToken token = new())
    {
        ArgumentNullException.ThrowIfNull(details.TeamsEmail);
        // Non directory senders get fixed placeholder name and initials without any lookup.
        if (details.TeamsEmail.SenderUserType != UserType.AadUser)
        {
            details.TeamsEmail.DisplayName = "Remote user";
            details.TeamsEmail.Initials = "RU";
        }
        else
        {
            try
            {
                var user = await _graphProvider.GraphClient.Users[details.TeamsEmail.SenderId].Request()
                    .GetAsync(token);
                details.TeamsEmail.DisplayName = user.DisplayName;

                // Given and surname give the initials, e.g. "Ada" and "Lovelace" give "AL"; case
                // is kept as in the names.
                if (user.GivenName != null && user.Surname != null)
                {
                    details.TeamsEmail.Initials = $"{user.GivenName[0]}{user.Surname[0]}";
                }
                else
                {
                    // Falls back to the display name split on spaces: "Ada" gives "A", "Ada King
                    // Lovelace" gives "AL" from the first and last words.
                    var firstName = user.DisplayName.Split(" ").First();
                    var lastName = user.DisplayName.Split(" ").Last();

                    var initials = user.DisplayName.Split(" ").Length switch
                    {
                        1 => $"{firstName[0]}",
                        _ => $"{firstName[0]}{lastName[0]}"
                    };

                    details.TeamsEmail.Initials = initials;
                }
            }
            catch (ServiceException ex)
                when (ex.IsMatch("Request_ResourceNotFound"))
            {
                // A sender no longer in the directory falls back to the name on the message,
                // upper-cased: "ada lovelace" gives "AL". Other service errors are not caught
                // here.
                var firstName = chatMessage.From.User.DisplayName.Split(" ").First();
                var lastName = chatMessage.From.User.DisplayName.Split(" ").Last();
                details.TeamsEmail.DisplayName = chatMessage.From.User.DisplayName;
                details.TeamsEmail.Initials = $"{firstName[0]}{lastName[0]}".ToUpper();
            }
        }
    }

    #endregion

    /// <summary>
    /// Yields the user's group chats one at a time, each fetched again with its members, page size
    /// PARALLEL_TASKS.
    /// </summary>
    private async IAsyncEnumerable<Chat> GetChatItemsAsync(string userId,
        [EnumeratorCancellation] CancellationToken token = new ())
    {
        var chatsRequest = _graphProvider.GraphClient.Users[userId]
            .Chats.Request()
            .Top(PARALLEL_TASKS)
            .Filter("chatType eq 'group'");

        var chatsPage = await chatsRequest.GetAsync(token);
        Logger.Information("Page received {Teams}.", chatsPage.Count);

        // Every page that has a next link is handled inside the loop; the last page, which has
        // none, is handled after it.
        while (chatsPage.NextPageRequest != null)
        {
            foreach (var chat in chatsPage)
            {
                if (chat.Id == CHAT_ID_WITH_SELF)
                {
                    continue;
                }
                // Each chat costs one more request to expand its members, so chats are fetched one
                // after another.
                var requestChat = _graphProvider.GraphClient.Users[userId].Chats[chat.Id]
                    .Request()
                    .Expand("members");
                yield return await requestChat.GetAsync(token);
            }
            chatsPage = await chatsPage.NextPageRequest.GetAsync(token);
            Logger.Information("Page received {Teams}.", chatsPage.Count);
        }

        foreach (var chat in chatsPage)
        {
            if (chat.Id == CHAT_ID_WITH_SELF)
            {
                continue;
            }
            var requestChat = _graphProvider.GraphClient.Users[userId].Chats[chat.Id]
                .Request()
                .Expand("members");
            yield return await requestChat.GetAsync(token);
        }
    }

    /// <summary>
    /// Builds a backup item per chat keyed by chat id and synchronizes them against the known
    /// containers, collecting the results in synchronizedContainers.
    /// </summary>
    private async Task SynchronizeContainersAsync(IUserCloudTask taskDetails, 
        IList<Chat> teamChats, IReadOnlyCollection<ProtectedObjectDetails> containers,
        ConcurrentDictionary<string, ProtectedObjectDetails> synchronizedContainers)
    {
        // The chats are fetched again by id to get their type and members.
        var chatIds = teamChats.Select(j => j.Id).ToList();
        // One-on-one chats get no container here.
        var cloudChats = (await GetCloudChatsAsync(taskDetails, chatIds))
            .Where(c => c.ChatType is not ChatType.OneOnOne)
            .Select(teamChat => new BackupItem<Chat>(teamChat, chat => chat.Id))
            .ToList()
            .AsReadOnly();

        // The base overload does the synchronizing; CreateMetadata builds each container's
        // metadata.
        var synchronizeContainersTask = SynchronizeContainersAsync(containers,
            cloudChats, taskDetails, "userChats", ProtectedObjectType.TeamsUserChat,
            CreateMetadata);

        var test= await synchronizeContainersTask;
        foreach (var container in test)
        {
            // TryAdd keeps the first container for an external id if one appears twice.
            synchronizedContainers.TryAdd(container.ExternalSourceId, container);
        }
    }

    /// <summary>
    /// Attachment sizes are recorded as 0; only name, id, URL and content type come from Graph.
    /// </summary>
    private static List<AttachmentInformation> GetAttachmentInformationItems(ChatMessage message)
    {
        return message.Attachments.Select(attachment => new AttachmentInformation(
                name: attachment.Name,
                size: 0)
            {
                Id = attachment.Id,
                ContentUrl = attachment.ContentUrl,
                ContentType = attachment.ContentType
            })
            .ToList();
    }

    #region Via Exchange
    /// <summary>
    /// Exchange route: reads the chat messages from the mailbox's Teams data folder and retries
    /// failed items for up to Configuration.Retries extra passes.
    /// </summary>
    private async Task BackupChatsViaExchangeAsync(IUserCloudTask cloudTask, ProtectedObjectDetails restoredTeamContainer,
        IEWSProvider ewsProvider, string mailbox)
    {
        var processedSynchronizationTokens = new Dictionary<string, SynchronizationToken>();
        _saveFilesToFileSystemParallelRunner = new ParallelRunner<DetailsBackupMessage, StageBackupMessage>(
            _featureHelper.Logger, 25);
        try
        {
            try
            {
                // Throttling reported while locating the folder is passed to the parallel runner.
                var teamsDataFolder =
                    await ewsProvider.GetTeamsMessagesDataFolderAsync(mailbox,
                        _saveFilesToFileSystemParallelRunner.OnThrottling, cloudTask.CancellationSource.Token);

                // The container is keyed by the folder's unique id, not by the user guid used on
                // the Graph route.
                var container = await _featureHelper.RestoreContainerAsync(cloudTask, restoredTeamContainer,
                    "userChats", ProtectedObjectType.TeamsUserChat,
                    teamsDataFolder.Id.UniqueId);

                // Items that failed in earlier runs are loaded so this run can try them again; the
                // copy is replaced after each pass.
                var unprotectedItems = await LoadUnprotectedObjectsAsync(_featureHelper);
                var localUnprotectedItems = unprotectedItems.ToDictionary(unprotectedItem => unprotectedItem.Key,
                    unprotectedItem => unprotectedItem.Value);

                var loadedSynchronizationTokens = cloudTask.Options.ForceFullBackup
                    ? new Dictionary<string, SynchronizationToken>()
                    : LoadSynchronizationStates(cloudTask, _featureHelper, container);
                // A single token for the whole folder, unlike the per-chat tokens of the Graph
                // route.
                var localSynchronizationToken =
                    GetSynchronizationToken(loadedSynchronizationTokens,
                        LocalSynchronizationStateKey(teamsDataFolder.Id.UniqueId));

                var containers = cloudTask.Options.ForceFullBackup
                    ? [container]
                    : await _featureHelper.GetSynchronizedContainersAsync(container,
                            ProtectedObjectType.TeamsUserChat,
                            null, FilterObjects.OnlyOriginals, cloudTask.CancellationSource.Token)
                        .Where(c => !c.Deleted)
                        .ToListAsync(CancellationToken.None);
                var synchronizedContainers = new ConcurrentDictionary<string, ProtectedObjectDetails>();

                // Pass 0 is the first run; with Retries = 2 passes 0, 1 and 2 run at most, since
                // the loop stops once ++retryNumber exceeds Retries or nothing is left to retry.
                var retryNumber = 0;
                List<ResultBackupMessage> results;
                do
                {
                    if (retryNumber > 0)
                    {
                        _featureHelper.Logger.Information("Processing failed objects #{RetryNumber}", retryNumber);
                    }

                    // Unlike the Graph route, this stream has no progress step before decorating.
                    results = (await Source
                        .From(ewsProvider.GetSynchronizeMessagesAsync(cloudTask, localUnprotectedItems,
                                teamsDataFolder.Id.UniqueId, localSynchronizationToken,
                                _saveFilesToFileSystemParallelRunner.OnThrottling,
                                cloudTask.CancellationSource.Token,
                                true,
                                TeamSource.Chat)
                            .ToEnumerable())
                        .Via(DecorateChatWithActionFlow(cloudTask, _featureHelper))
                        .Via(SynchronizeContainersFlow(cloudTask, containers, synchronizedContainers))
                        .Via(ProcessMessageFlow(cloudTask, _featureHelper, ewsProvider, synchronizedContainers, teamsApiSupported: false))
                        .Via(FinishFlow(cloudTask, _featureHelper))
                        .RunWith(Sink.Seq<ResultBackupMessage>(), _featureHelper.ActorMaterializer)).ToList();

                    // A set token from this pass is stored and also becomes the starting point of
                    // the next pass, so retries do not read the same changes again.
                    var currentSynchronizationToken = ewsProvider.SynchronizationToken;
                    if (currentSynchronizationToken is { IsSet: true })
                    {
                        processedSynchronizationTokens[
                                $"{OptionalPropertiesNames.LocalSynchronizationToken}{container.ExternalSourceId}"] =
                            ewsProvider.SynchronizationToken;
                        localSynchronizationToken = ewsProvider.SynchronizationToken;
                    }

                    // Only the items still unprotected after this pass are offered to the next
                    // one.
                    var notProcessedUnprotectedItems = GetUnprotectedObjects(results);
                    localUnprotectedItems.Clear();
                    localUnprotectedItems = notProcessedUnprotectedItems;
                
                    // Previews are sent after every pass, retries included.
                    await SendChatsMessagesPreviewAsync(cloudTask, mailbox, results, container);
                } while (++retryNumber <= _featureHelper.Configuration.Retries && localUnprotectedItems.Any());
                
            }
            catch (TeamsFolderNotFoundException)
            {
                // A mailbox without a Teams data folder ends the route with a warning; the finally
                // block still runs.
                _featureHelper.Logger.Warning("Conversation for {Mailbox} not initialized", mailbox);
            }
        }
        finally
        {
            // Sends whatever tokens were gathered, which is none if the folder was not found.
            await SendSynchronizationTokensAsync(processedSynchronizationTokens, cloudTask, _featureHelper);
        }
    }
    #endregion
}

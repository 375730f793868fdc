/*
 * Backs up the messages of one Teams channel through Microsoft Graph, or hands the channel to an
 * Exchange-based path when the Teams protected API is not available. BackupMessagesAsync restores
 * the channel's message container and streams messages from GetChatMessageItemsAsync. That method
 * pages through the channel, converts each message in parallel with ToDetailsBackupMessageAsync,
 * and yields each page's replies after it. The streamed items are then decorated with actions,
 * written to the file system and passed on for previews. For source-synchronization tasks, the
 * delta link of the last page is stored as the task's SourceDeltaState. On incremental runs, that
 * state is looked up again through SourceSynchronizationTokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Constants;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Services.Api;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ItemId = Microsoft.Exchange.WebServices.Data.ItemId;

namespace JalveBex.Core.Office365.Features.Teams.Backup
{
    public partial class TeamsChannelMessageBackupFeature : BackupFeatureBase, IBackupTask
    {
        /// <summary>
        /// Used both as the chunk size of a full backup's buffered pipeline and as the chunk size
        /// of the file-saving runner.
        /// </summary>
        private const int MessagePreviewCount = 25;
        /// <summary>
        /// Assigned anew by each BackupMessagesAsync call and disposed when that call returns, so
        /// it holds a live runner only while a backup is running.
        /// </summary>
        private ParallelRunner<DetailsBackupMessage, StageBackupMessage> _saveFilesToFileSystemParallelRunner;

        private readonly IMSGraphProvider _graphProvider;
        private readonly IPublicCloudRestService _cloudService;
        /// <summary>
        /// Used as the page size of the first channel-message request and as the chunk size of the
        /// conversion runner.
        /// </summary>
        private readonly int _graphApiTop = 50; //Should be between [10, 50].

        /// <summary>
        /// Looked up with LocalSynchronizationStateKey of a channel on incremental runs. Until it
        /// is assigned it is empty, so the lookup finds no stored token for any channel.
        /// </summary>
        public IReadOnlyDictionary<string, SynchronizationToken> SourceSynchronizationTokens = new Dictionary<string, SynchronizationToken>();
        public readonly Dictionary<string, SynchronizationToken> SynchronizationTokens = new();

        public TeamsChannelMessageBackupFeature(IMSGraphProvider graphProvider, IPublicCloudRestService cloudService, FeatureHelper featureHelper, IStageProvider stageProvider)
            : base(stageProvider, featureHelper, cloudService)
        {
            _graphProvider = graphProvider;
            _cloudService = cloudService;
        }

        /// <summary>
        /// Yields the replies of one message, converted one at a time in page order. A new page is
        /// requested only while the current page has items and a next request exists.
        /// </summary>
        private async IAsyncEnumerable<DetailsBackupMessage> GetChatMessageReplyItemsAsync(
            string teamId,
            string channelId,
            string messageId,
            ICloudTask cloudTask,
            bool privateChannel,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token)
        {
            // GET /teams/{team-id}/channels/{channel-id}/messages/{message-id}/replies
            IChatMessageRepliesCollectionPage repliesPage = await _graphProvider.GetChatMessageRepliesCollectionPageAsync(teamId, channelId, messageId, null, token);
            // Cancellation is checked only after a page has been handled, so the first page is
            // always read.
            do
            {
                foreach (ChatMessage reply in repliesPage.CurrentPage)
                {
                    yield return await ToDetailsBackupMessageAsync(reply, cloudTask, channelId, privateChannel);
                }

                // Proceed to the next page of channel messages, if there is one.
                if (repliesPage.Count > 0 && repliesPage.NextPageRequest != null)
                    repliesPage = await repliesPage.NextPageRequest.GetAsync(token);
                else
                    break;

            } while (!token.IsCancellationRequested);
        }

        /// <summary>
        /// Streams a channel's top-level messages page by page, each page followed by its replies.
        /// When the last page is reached, the delta link is recorded for source-synchronization
        /// tasks. Conversion failures are logged per message while paging, then rethrown together
        /// once enumeration ends.
        /// </summary>
        private async IAsyncEnumerable<DetailsBackupMessage> GetChatMessageItemsAsync(
            string teamGuid,
            string channelGuid,
            ICloudTask cloudTask,
            bool privateChannel,
            SynchronizationToken synchronizationToken,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token)
        {
            IChannelMessagesCollectionPage contentPage;

            _featureHelper.Logger.Debug("Synchronization '{TaskType}' with token '{SynchronizationToken}'.",
                TaskType.TeamsChannelMessageBackupTask,
                synchronizationToken?.ObjectId ?? "");

            // A token that carries a URL resumes the listing from that URL; otherwise it starts at
            // the channel's first page.
            if (synchronizationToken?.NextPageUrl != null)
                contentPage = await new MessagesCollectionRequestBuilder(synchronizationToken.NextPageUrl, _graphProvider.Client).GetAsync(token);
            else
                contentPage = await _graphProvider.GetChannelMessagesPageFirstAsync(teamGuid, channelGuid, _graphApiTop, token);

            var msgCount = 0;

            using ParallelRunner<ChatMessage, DetailsBackupMessage> runner =
                new(_featureHelper.Logger, chunkSize: _graphApiTop);

            do
            {
                // Duplicate ids on one page are queued only once, keeping the first occurrence.
                // For example, a page with ids A, B, A queues two conversions. A null page falls
                // back to an empty page.
                foreach (var message in (contentPage?.CurrentPage.GroupBy(m => m.Id).Select(g => g.First()) ??
                                         ImmutableIChatMessageCollectionPage.Empty.CurrentPage).ToList())
                {
                    runner.TaskInQueue(message, chatMessage => ToDetailsBackupMessageAsync(chatMessage, cloudTask, channelGuid, privateChannel));
                }

                // Counts the raw page size, so the page A, B, A above adds 3 even though two
                // messages were converted.
                msgCount += contentPage?.CurrentPage.Count ?? 0;

                foreach (var detailsBackupMessage in runner.TasksFinishedEnumeration())
                {
                    yield return await detailsBackupMessage;
                }

                // The replies of the page's messages come after them.
                foreach (var message in contentPage?.CurrentPage ?? ImmutableIChatMessageCollectionPage.Empty.CurrentPage)
                {
                    // Replies are listed with one separate Graph paging sequence per message, run
                    // one message after another.
                    await foreach (var reply in GetChatMessageReplyItemsAsync(teamGuid, channelGuid, message.Id, cloudTask, privateChannel, token))
                    {
                        yield return reply;
                    }
                }

                // Each failed conversion is recorded under the failed message's id and logged. The
                // page's successful messages have already been yielded and paging goes on.
                foreach (var item in runner.ErrorsEnumeration())
                {
                    _featureHelper.ErrorHandler.SetError(item.FailedItem.Id, item.Exception);

                    _featureHelper.Logger.Error("{ObjectType} '{ExternalSourceId}', action 'Backup', failed with {Exception}",
                        ProtectedObjectType.MSTeams, item.FailedItem.Id, item.Exception);
                }

                _featureHelper.Logger.Information("Total messages processed: {MessagesProcessed}", msgCount);

                // `continue` in a do-while jumps to the cancellation check, so a cancelled token
                // stops paging between pages. The delta handling below runs only on the last page.
                if (contentPage?.NextPageRequest != null)
                {
                    contentPage = await contentPage.NextPageRequest.GetAsync(token);
                    continue;
                }

                if (cloudTask is ISourceSynchronizationCloudTask sourceSynchronizationCloudTask)
                {
                    // Missing keys are only written to the console and do not stop the backup.
                    if (contentPage?.AdditionalData == null || contentPage.AdditionalData?.ContainsKey("@odata.nextLink") == false)
                    {
                        Console.WriteLine($"Key 'contentPage.AdditionalData.@odata.nextLink' not found.");
                    }

                    if (contentPage?.AdditionalData == null || contentPage.AdditionalData?.ContainsKey("@odata.deltaLink") == false)
                    {
                        Console.WriteLine($"Key 'contentPage.AdditionalData.@odata.deltaLink' not found.");
                    }

                    // Stays null when the page, its AdditionalData or the delta key is absent,
                    // which leads to the break below.
                    object deltaUrl = null;
                    contentPage?.AdditionalData?.TryGetValue("@odata.nextLink", out var nextPageUrl);
                    contentPage?.AdditionalData?.TryGetValue("@odata.deltaLink", out deltaUrl);

                    // Without a delta link the channel's stored state is left as it was.
                    if (deltaUrl == null)
                    {
                        break;
                    }

                    string sourceDeltaState;
                    object tempValue;
                    // The delta link may arrive as a single JSON value or as a one-element array;
                    // Single() throws if the array holds zero or several entries.
                    switch (deltaUrl.GetType().Name)
                    {
                        case nameof(JValue):
                            tempValue = deltaUrl;
                            // A JValue holds the URL in its Value, which is turned into a string.
                            sourceDeltaState = ((JValue)tempValue).Value.ToString();
                            break;

                        case nameof(System.Text.Json.JsonElement):
                            sourceDeltaState = ((System.Text.Json.JsonElement)deltaUrl).GetString();
                            break;

                        default:
                            sourceDeltaState = ((Newtonsoft.Json.Linq.JArray)deltaUrl).Single().ToString();
                            break;
                    }

                    // Joins the channel's state key and the delta URL with '#'. For example, key K
                    // and URL U give "K#U".
                    sourceSynchronizationCloudTask.SourceDeltaState =
                        LocalSynchronizationStateKey(channelGuid) + "#" + sourceDeltaState;
                }
                // Ends the loop after the last page, whether or not a delta state was stored.
                break;

            } while (!token.IsCancellationRequested);

            // Awaiting the faulted task throws an AggregateException of every conversion error.
            // The consumer therefore sees the failure only after all items have been yielded, and
            // each error has already been logged above.
            var errors = runner.Errors.ToList();
            if (errors.Any()) await Task.FromException(new AggregateException(errors.Select(err => err.Exception)));
        }

        private static List<AttachmentInformation> GetAttachmentInformationItems(ChatMessage message)
        {
            // Each attachment's size is set to 0; only name, id, content URL and content type come
            // from Graph.
            return message.Attachments.Select(attachment => new AttachmentInformation(attachment.Name, 0)
            {
                Id = attachment.Id,
                ContentUrl = attachment.ContentUrl,
                ContentType = attachment.ContentType
            }).ToList();
        }

        /// <summary>
        /// Builds the backup item for one message. Body preparation may fail for individual
        /// attachments: failures of type PreviewAttachmentNotFoundException are recorded under
        /// their failed item id, while other inner failures only add to the logged count. The item
        /// is still returned and carries the aggregate exception.
        /// </summary>
        private async Task<DetailsBackupMessage> ToDetailsBackupMessageAsync(ChatMessage message, ICloudTask cloudTask, string channelId, bool privateChannel)
        {
            var tupleResult = await TeamsFeatureHelper.PrepareMessageBodyAsync(_graphProvider, cloudTask, message, _featureHelper, privateChannel);
            string modifiedMessageBody = tupleResult.modifiedMessageBody;
            AggregateException aggregateException = tupleResult.aggregateException;
            var emailMessage = new EmailMessage
            {
                Id = (ItemId)message.Id,
                DateTimeSent = message.CreatedDateTime.GetValueOrDefault().UtcDateTime,
                LastModifiedTime = message.LastModifiedDateTime.GetValueOrDefault().UtcDateTime,
                HasAttachments = message.Attachments.Any(),
                Subject = message.Subject
            };
            if (aggregateException != null)
            {
                foreach (var inner in aggregateException.InnerExceptions)
                {
                    if (inner is PreviewAttachmentNotFoundException exception)
                    {
                        _featureHelper.ErrorHandler.SetError(exception.FailedItemId, exception);
                    }
                }

                // Only the first inner exception's message is logged, together with the total
                // count.
                _featureHelper.Logger.Warning("{Message}, count: {Count}.", aggregateException.InnerException?.Message, aggregateException.InnerExceptions.Count);
            }

            return new DetailsBackupMessage(
                emailMessage,
                message.DeletedDateTime.HasValue ? Office365ChangeType.Delete : Office365ChangeType.None,
                message.Attachments?.Any() == true
                    ? GetAttachmentInformationItems(message)
                    : null,
                exception: aggregateException,
                teamsEmail: new TeamsEmail()
                {
                    Body = modifiedMessageBody,
                    ChannelId = channelId,
                    // The thread type of a channel's conversation, as the mailbox's copies carry it
                    // (the restore reads it).
                    ChannelType = "space",
                    Subject = message.Subject,
                    MessageId = message.Id,
                    TeamId = message.ChannelIdentity.TeamId,
                    ParentMessageId = message.ReplyToId,
                    SenderId = message.From?.User?.Id ?? string.Empty,
                    DisplayName = message.From?.User?.DisplayName ?? string.Empty,
                    ExternalApi = ExternalApiType.Graph
                },
                teamsChatMessage: message);
        }

        /// <summary>
        /// When the protected API is supported, the method lists the channel's messages, decorates
        /// them, writes them to the file system and sends previews for the results. Only after all
        /// of that succeeds is the channel counted as a successful directory.
        /// </summary>
        public async Task BackupMessagesAsync(ITeamsCloudTask cloudTask, IEWSProvider ewsProvider, string mailbox, ProtectedObjectDetails channel, bool privateChannel)
        {
            var teamsProtectedApiSupported = await TeamsFeatureHelper.CheckIfTeamsProtectedApiSupportedAsync(cloudTask.TeamId, channel.ExternalSourceId, _graphProvider, _featureHelper, cloudTask.CancellationSource.Token);
            var bufferSize = MessagePreviewCount;

            if (!teamsProtectedApiSupported)
            {
                // The Exchange path replaces the Graph backup completely for this channel.
                await BackupMessagesViaExchangeAsync(cloudTask, ewsProvider, mailbox, channel, teamsProtectedApiSupported, privateChannel);
                return;
            }
            using var saveFilesToFileSystemParallelRunner = _saveFilesToFileSystemParallelRunner = new(_featureHelper.Logger, chunkSize: MessagePreviewCount);

            // The container key combines team id, channel id and the fixed name "teamsMessages".
            var restoredContainer = await _featureHelper.RestoreContainerAsync(cloudTask, channel, "teamsMessages", ProtectedObjectType.TeamsMessage, $"{cloudTask.TeamId},{channel.ExternalSourceId},teamsMessages");
            // Single throws unless exactly one synchronized container comes back.
            var messageContainer = (await _featureHelper.GetSynchronizedContainersAsync(restoredContainer, ProtectedObjectType.TeamsMessage, null, FilterObjects.None, cloudTask.CancellationSource.Token)
                    .ToListAsync())
                .Single();

            // Each channel counts as one directory in the task's progress.
            _featureHelper.SetProgress(cloudTask, totalDirectories: 1);
            var messagesToPreparePreview = new List<ResultBackupMessage>();
            try
            {

                if (cloudTask.Options.ForceFullBackup)
                {
                    // A full backup passes no token, so listing starts at the first page. Items
                    // are handled in chunks of 25, each decorated and written as soon as it is
                    // filled, so memory stays bounded by the chunk.
                    messagesToPreparePreview = await GetChatMessageItemsAsync(cloudTask.TeamId, channel.ExternalSourceId, cloudTask, privateChannel, null, cloudTask.CancellationSource.Token)
                        .Buffer(bufferSize)
                        .SelectAwait(async chunk => await DecorateMessageWithActionAsync(cloudTask, _featureHelper, chunk.ToList()))
                         .SelectMany(chunk => ExecuteMessageFileOnFileSystem(chunk.ToList(), cloudTask, messageContainer, _featureHelper, ewsProvider,
                            channel.ExternalSourceId, cloudTask.CancellationSource.Token, teamsProtectedApiSupported))
                         .ToListAsync();
                }
                else
                {
                    // The token key prefers NewExternalSourceId, while the listing itself always
                    // uses ExternalSourceId.
                    var synchronizationToken =
                        GetSynchronizationToken(SourceSynchronizationTokens, LocalSynchronizationStateKey(channel.NewExternalSourceId ?? channel.ExternalSourceId));
                    // Every message and reply is gathered into memory before a single decoration
                    // and write pass.
                    var storageMessages = await GetChatMessageItemsAsync(cloudTask.TeamId, channel.ExternalSourceId, cloudTask, privateChannel, synchronizationToken, cloudTask.CancellationSource.Token)
                        .ToListAsync(cloudTask.CancellationSource.Token);

                    // With no new messages, the preview step below still runs with an empty list.
                    if (storageMessages.Any())
                    {
                        messagesToPreparePreview = await ExecuteMessageFileOnFileSystem(await DecorateMessageWithActionAsync(cloudTask, _featureHelper, storageMessages),
                                        cloudTask, messageContainer, _featureHelper, ewsProvider,
                                        channel.ExternalSourceId, cloudTask.CancellationSource.Token, teamsProtectedApiSupported)
                            .ToListAsync();
                    }
                }

                // Both paths reach this only when listing and writing finished without an
                // exception.
                await SendChannelMessagesPreviewAsync(cloudTask, ewsProvider, mailbox, channel, messagesToPreparePreview,
                    messageContainer, teamsProtectedApiSupported, privateChannel);

                _featureHelper.SetProgress(cloudTask, diagnosticsCounter: new Counter(successfulDirectories: 1));
            }
            catch (ServiceException ex) when (ex.StatusCode == HttpStatusCode.BadRequest)
            {
                // Only BadRequest service errors are caught: they are logged and recorded under
                // the client request id, and the success counter is not set. Any other exception
                // propagates to the caller.
                _featureHelper.Logger.Warning("{FileType} '{ExternalSourceId}', action '{Action}', status '{Status}', Parameter 'DeltaToken' not supported for this request.'",
                    ProtectedObjectType.Channel, channel.ExternalSourceId, "Bad_Request", Office365ChangeType.None);

                _featureHelper.ErrorHandler.SetError(ex.Error.ClientRequestId, ex);
            }
        }
    }
}

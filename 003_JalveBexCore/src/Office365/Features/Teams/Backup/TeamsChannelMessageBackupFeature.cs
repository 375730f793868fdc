/*
 * Backs up the messages of one Teams channel, either through Microsoft Graph or, when the
 * protected Teams API is unavailable, through an Exchange-based path. On the Graph path,
 * BackupMessagesAsync restores the channel's message container. It then reads root messages in
 * full or by delta token, turns each ChatMessage into a DetailsBackupMessage via
 * ToDetailsBackupMessageAsync, and decorates the results with actions. Next it writes them to the
 * file system and sends channel previews of the written results. A Graph BadRequest is logged and
 * recorded as an item error instead of failing the run.
 */
using Akka.Util.Extensions;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.FeatureToggles;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Actors;
using JalveBex.Core.Office365.DTO.Constants;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using ItemId = Microsoft.Exchange.WebServices.Data.ItemId;
using Microsoft.Graph;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace JalveBex.Core.Office365.Features.Teams.Backup;

public partial class TeamsChannelMessageBackupFeature : BackupFeatureBase, IBackupTask
{
    /// <summary>
    /// Used both as the chunk size when reading messages for a forced full backup and as the degree
    /// of parallelism of the file-saving runner.
    /// </summary>
    private const int MessagePreviewCount = 25;
    /// <summary>
    /// Page size passed to every Graph listing call for root messages and replies.
    /// </summary>
    private readonly int _graphApiTop = 50;
    /// <summary>
    /// Recreated at the start of each Graph-path run in BackupMessagesAsync, so it is not set
    /// before the first such run.
    /// </summary>
    private ParallelRunner<DetailsBackupMessage, StageBackupMessage> _saveFilesToFileSystemParallelRunner;
    /// <summary>
    /// Tokens read for delta backups, looked up by LocalSynchronizationStateKey of the channel's
    /// new external id or, failing that, its current one.
    /// </summary>
    public IReadOnlyDictionary<string, SynchronizationToken> SourceSynchronizationTokens = new Dictionary<string, SynchronizationToken>();
    public readonly Dictionary<string, SynchronizationToken> SynchronizationTokens = new Dictionary<string, SynchronizationToken>();
    private readonly IMSGraphProvider _graphProvider;
    private readonly IPublicCloudRestService _cloudService;
    private readonly IFeatureToggleManager _featureToggleManager;

    /// <summary>
    /// The cloud service is handed to the base class and also kept in a field of this class.
    /// </summary>
    public TeamsChannelMessageBackupFeature(IMSGraphProvider graphProvider, IPublicCloudRestService cloudService,
        FeatureHelper featureHelper, IStageProvider stageProvider, IFeatureToggleManager featureToggleManager) : base(stageProvider,
        featureHelper, cloudService)
    {
        _graphProvider = graphProvider;
        _cloudService = cloudService;
        _featureToggleManager = featureToggleManager;
    }

    /// <summary>
    /// Creates a new Graph client per call and maps each reply through ToDetailsBackupMessageAsync
    /// as the sequence is enumerated.
    /// </summary>
    private IAsyncEnumerable<DetailsBackupMessage> GetChatMessageReplyItemsAsync(string teamId, string channelId,
        string messageId, ICloudTask cloudTask, bool privateChannel, CancellationToken token)
    {

        var graphClientWrapper = _graphProvider.CreateMSGraphClient();

        return ChatHandler.GetReplies(graphClientWrapper, teamId, channelId, messageId, cloudTask, _graphApiTop, token)
            .SelectAwait(async message => await ToDetailsBackupMessageAsync(message, cloudTask, channelId,
                privateChannel));
    }

    /// <summary>
    /// A forced full backup passes a null token here, while a delta backup passes the token found
    /// in SourceSynchronizationTokens.
    /// </summary>
    private IAsyncEnumerable<DetailsBackupMessage> GetChatMessageItemsAsync(string teamGuid, string channelGuid,
        ICloudTask cloudTask, bool privateChannel, SynchronizationToken synchronizationToken, CancellationToken token)
    {

        var graphClientWrapper = _graphProvider.CreateMSGraphClient();

        return ChatHandler.GetRootMessages(graphClientWrapper, teamGuid, channelGuid, synchronizationToken, cloudTask, token, _graphApiTop)
            .SelectAwait(async message => await ToDetailsBackupMessageAsync(message, cloudTask, channelGuid, privateChannel));
    }

    /// <summary>
    /// Graph gives no attachment size here, so every entry is created with size 0. Attachments must
    /// be non-null, which the caller in ToDetailsBackupMessageAsync checks first.
    /// </summary>
    private static List<AttachmentInformation> GetAttachmentInformationItems(ChatMessage message)
    {
        return message.Attachments
            .Select(attachment => new AttachmentInformation(attachment.Name, 0)
            {
                Id = attachment.Id,
                ContentUrl = attachment.ContentUrl,
                ContentType = attachment.ContentType
            }).ToList();
    }

    /// <summary>
    /// Builds the Exchange-style header, the Teams payload and the change type for one message. Any
    /// body-preparation exception is carried into the result instead of being thrown.
    /// </summary>
    private async Task<DetailsBackupMessage> ToDetailsBackupMessageAsync(ChatMessage message, ICloudTask cloudTask,
        string channelId, bool privateChannel)
    {
        await TeamsFeatureHelper.PrepareMessageBodyAsync(_graphProvider, cloudTask, message, _featureHelper, privateChannel);
        var (body, pcssException) = await TeamsFeatureHelper.PrepareMessageBodyAsync(_graphProvider, cloudTask, message, _featureHelper, privateChannel);

        var email = new EmailMessage
        {
            Id = new ItemId(message.Id),
            DateTimeSent = message.CreatedDateTime.GetValueOrDefault().UtcDateTime,
            LastModifiedTime = message.LastModifiedDateTime.GetValueOrDefault().UtcDateTime,
            HasAttachments = message.Attachments.Any(),
            Subject = message.Subject
        };

        // Only missing preview attachments are recorded per failed item. Every other inner
        // exception is reflected only in the warning count below.
        if (pcssException is not null)
        {
            foreach (var ex in pcssException.InnerExceptions)
            {
                if (ex is PreviewAttachmentNotFoundException notFoundException)
                {
                    _featureHelper.ErrorHandler.SetError(notFoundException.FailedItemId, notFoundException);
                }
            }
            // Logs just the first inner exception's message with the total count. For example,
            // three failures give "…, count: 3." using the first one's text.
            _featureHelper.Logger.Warning("{Message}, count: {Count}.", pcssException.InnerException?.Message, pcssException.InnerExceptions.Count);
        }

        // A message with DeletedDateTime set is stored as a deletion; all others get change type
        // None.
        var type = message.DeletedDateTime.HasValue ? Office365ChangeType.Deleted : Office365ChangeType.None;
        // Yields null, not an empty list, when there are no attachments or the collection is null.
        var attachmentInformationItems = message.Attachments is not null && message.Attachments.Any()
            ? GetAttachmentInformationItems(message)
            : null;

        var teamMessage = new TeamsEmail
        {
            Body = body,
            ChannelId = channelId,
            Subject = message.Subject,
            MessageId = message.Id,
            TeamId = message.ChannelIdentity.TeamId,
            ParentMessageId = message.ReplyToId,
            SenderId = message.From?.User?.Id ?? string.Empty,
            DisplayName = message.From?.User?.DisplayName ?? string.Empty,
            ExternalApi = ExternalApiType.Graph
        };

        return new DetailsBackupMessage(email, type, attachmentInformationItems, message: teamMessage, exception: pcssException, sourceMessage: message);
    }

    /// <summary>
    /// Entry point for one channel. It picks the Graph or Exchange path from the protected-API
    /// check and reports progress around the Graph path.
    /// </summary>
    public async Task BackupMessagesAsync(ITeamsCloudTask cloudTask, IEWSProviderLegacy ewsProviderLegacy, string mailbox, ProtectedObjectDetails channel, bool privateChannel)
    {
        var teamsProtectedApiSupported = await TeamsFeatureHelper.CheckIfTeamsProtectedApiSupportedAsync(cloudTask.TeamId, channel.ExternalSourceId, _graphProvider, _featureHelper, cloudTask.CancellationSource.Token);
        var bufferSize = MessagePreviewCount;

        if (!teamsProtectedApiSupported)
        {
            // With this toggle on, a channel without protected API support fails outright instead
            // of falling back to Exchange.
            if (_featureToggleManager.IsEnable(FeatureToggleId.TeamsChannelMessagesOnlyProtectedApiBackup))
            {
                throw new TeamsProtectedApiRequired();
            }

            // On this fallback path teamsProtectedApiSupported is always false.
            await BackupMessagesViaExchangeAsync(cloudTask, ewsProviderLegacy, mailbox, channel, teamsProtectedApiSupported, privateChannel);
            return;
        }

        _saveFilesToFileSystemParallelRunner = new ParallelRunner<DetailsBackupMessage, StageBackupMessage>(_featureHelper.Logger, degreeOfParallelism: MessagePreviewCount);

        // The container key joins team id, channel id and the literal suffix, e.g.
        // "T1,C1,teamsMessages".
        var messageContainer = await _featureHelper.RestoreContainerAsync(cloudTask, channel, "teamsMessages",
            ProtectedObjectType.MSTeamsChannelsMessages, $"{cloudTask.TeamId},{channel.ExternalSourceId},teamsMessages");

        var hasTeamsMessages = await _featureHelper.GetSynchronizedContainersAsync(messageContainer,
                ProtectedObjectType.MSTeamsChannelsMessages, cancellationToken: cloudTask.CancellationSource.Token)
            .ToListAsync();
        // Single throws if the synchronized lookup returns no container or more than one.
        var restoredTeamsMessageCollectionContainer = hasTeamsMessages.Single();

        // Marks one message as completed before any messages are fetched.
        _featureHelper.SetProgress(cloudTask, messagesCompleted: 1);

        IEnumerable<ResultBackupMessage> messagesToPreparePreview = new List<ResultBackupMessage>();
        try
        {
            // A forced full backup ignores the stored token and streams messages in chunks of 25.
            // Each chunk is decorated and written before the next is read, and the written results
            // are flattened into one list.
            if (cloudTask.Options.ForceFullBackup)
            {
                messagesToPreparePreview = await GetChatMessageItemsAsync(cloudTask.TeamId, channel.ExternalSourceId, cloudTask, privateChannel, null, cloudTask.CancellationSource.Token)
                    .Buffer(bufferSize)
                    .SelectAwait(async chunk => await DecorateMessageWithActionAsync(cloudTask, _featureHelper, chunk.ToList()))
                    .SelectMany(chunk => ExecuteMessageFileOnFileSystem(chunk.ToList(), cloudTask, restoredTeamsMessageCollectionContainer, _featureHelper, ewsProviderLegacy, channel.ExternalSourceId, cloudTask.CancellationSource.Token, teamsProtectedApiSupported))
                    .ToListAsync();
            }
            else
            {
                // The token is keyed by the channel's new external id when present, so a renamed
                // source keeps its delta state.
                var synchronizationToken = GetSynchronizationToken(SourceSynchronizationTokens, LocalSynchronizationStateKey(channel.NewExternalSourceId ?? channel.ExternalSourceId));
                // All delta changes are loaded into memory first, then decorated and written as a
                // single batch.
                var sourceChannelMessageChanges = await GetChatMessageItemsAsync(cloudTask.TeamId, channel.ExternalSourceId, cloudTask, privateChannel, synchronizationToken, cloudTask.CancellationSource.Token)
                    .ToListAsync(cloudTask.CancellationSource.Token);

                // With no changes, the preview list stays empty, but the preview step below still
                // runs.
                if (sourceChannelMessageChanges.Any())
                {
                    messagesToPreparePreview = await ExecuteMessageFileOnFileSystem(
                        await DecorateMessageWithActionAsync(cloudTask, _featureHelper, sourceChannelMessageChanges), cloudTask, restoredTeamsMessageCollectionContainer, _featureHelper,
                        ewsProviderLegacy, channel.ExternalSourceId, cloudTask.CancellationSource.Token, teamsProtectedApiSupported)
                        .ToListAsync();
                }
            }

            // Runs for both full and delta backups, using only the results returned by the
            // file-writing step.
            await SendChannelMessagesPreviewAsync(cloudTask, ewsProviderLegacy, mailbox, channel,
                messagesToPreparePreview, restoredTeamsMessageCollectionContainer, teamsProtectedApiSupported, privateChannel);

            // Reached only when fetching, writing and previewing all succeed. The BadRequest
            // branch below skips this progress update.
            _featureHelper.SetProgress(cloudTask, currentCounter: new Counter(null, 1));
        }
        catch (Microsoft.Graph.ServiceException graphError) when (graphError.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            _featureHelper.Logger.Warning("{FileType} '{ExternalSourceId}', action '{Action}', status '{Status}', Parameter 'DeltaToken' not supported for this request.'", ProtectedObjectType.MSTeamsMessages, channel.ExternalSourceId, "Bad_Request", Office365ChangeType.None);
            // The error is keyed by the Graph client request id, not by a message or channel id.
            _featureHelper.ErrorHandler.SetError(graphError.Error.ClientRequestId, graphError);
        }
    }
}

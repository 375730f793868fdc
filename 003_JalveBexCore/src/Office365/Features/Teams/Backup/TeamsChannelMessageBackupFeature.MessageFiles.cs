/*
 * Prepares Teams channel messages for backup and stages them. DecorateMessageWithActionAsync looks
 * up each message's stored copies by external id and gives it an action: Add, Delete, Ignore or
 * Unknown. ExecuteMessageFileOnFileSystem keeps only Add messages and gathers their attachment
 * details. When the protected API is supported, it also requests one metadata response per message
 * id. It then saves each message body through the stage provider in parallel and yields the
 * confirmed results. The work is shared through _restService, _cloudService, _stageProvider and
 * _saveFilesToFileSystemParallelRunner, and SendSynchronizationTokensAsync reports sync tokens as
 * optional task properties.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.EWS;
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
using Serilog;
using EmailMetadata = JalveBex.Core.Office365.DTO.SelridorRest.EmailMetadata;
using FileMetadataRequest = JalveBex.Core.Selridor.DTO.Request.FileMetadataRequest;
using System.Runtime.CompilerServices;
using System.Text;

namespace JalveBex.Core.Office365.Features.Teams.Backup;

public partial class TeamsChannelMessageBackupFeature : BackupFeatureBase, IBackupTask
{
    /// <summary>
    /// Each token is sent as its ToString text in one PATCH keyed by the task GUID. A false result
    /// is only logged, so the caller carries on either way.
    /// </summary>
    private async Task SendSynchronizationTokensAsync(
        IReadOnlyDictionary<string, SynchronizationToken> synchronizationTokens,
        ICloudTask cloudTask, FeatureHelper featureHelper)
    {
        featureHelper.Logger.Verbose("Sending synchronization states {DictSynchronizationStates}", synchronizationTokens);

        if (await _restService.SendOptionalPropertiesAsync(
                cloudTask.Guid,
                synchronizationTokens.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString()),
                HttpMethod.Patch,
                cloudTask.CancellationSource.Token))
        {
            featureHelper.Logger.Verbose("Agent has sent {Count} synchronization states", synchronizationTokens.Count);
        }
        else
        {
            featureHelper.Logger.Error("Agent has not sent {Count} synchronization states", synchronizationTokens.Count);
        }
    }

    /// <summary>
    /// Keeps the items whose BackedUp is false, keyed by message unique id. The lookup indexer
    /// gives an empty sequence when no such group exists, so an input that is fully backed up
    /// yields an empty dictionary. A null id throws InvalidOperationException, and a repeated id
    /// makes ToDictionary throw.
    /// </summary>
    private Dictionary<string, EmailMessage> GetUnprotectedObjects(
        IEnumerable<ResultBackupMessage> backupDriveItemsList) => backupDriveItemsList
        .ToLookup(i => i.BackedUp)[false]
        .ToDictionary(kvp => kvp.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Email id is null"), value => value.EmailMessage);

    // Options in current version: create, delete, ignore
    private async Task<IReadOnlyCollection<DetailsBackupMessage>> DecorateMessageWithActionAsync(
        ITeamsCloudTask cloudTask, FeatureHelper featureHelper,
        IEnumerable<DetailsBackupMessage> messages) => await messages
            .ToAsyncEnumerable()
            .SelectAwait(async message =>
            {
                // A message whose earlier exception ShouldProcess does not clear is passed through
                // unchanged, with no REST call.
                if(!ShouldProcess(message.Exception))
                {
                    return message;
                }

                // This throw sits outside the try, so a missing id fails the whole enumeration
                // instead of marking one message.
                var externalSourceId = message.EmailMessage.Id?.UniqueId ?? throw new ArgumentNullException(nameof(message.EmailMessage.Id));

                try
                {
                    featureHelper.Logger.Verbose("Start decorate message {ExternalSourceId}", externalSourceId);

                    // Every change type other than Delete is treated as Add; for example, an
                    // Update becomes Add.
                    var action = message.Action == Office365ChangeType.Delete ? Office365ChangeType.Delete : Office365ChangeType.Add;

                    var protectedObjects = await _restService.GetProtectedObjectsByExternalIdAsync(externalSourceId, cloudTask.CancellationSource.Token);

                    // The last protected object returned supplies the Guid, which is null when the
                    // list is empty.
                    var containerGuid = protectedObjects.LastOrDefault()?.Guid;

                    featureHelper.Logger.Verbose("Finish Decorate message {ExternalSourceId} - {Action}", externalSourceId, action);
                    // A Delete with no stored protected objects becomes Ignore, since there is
                    // nothing to remove. Attachment information and metadata response are reset to
                    // null here.
                    return new DetailsBackupMessage(message.EmailMessage,
                        action == Office365ChangeType.Delete && protectedObjects.Count == 0 ? Office365ChangeType.Ignore : action,
                        null, containerGuid, null, message.MessageCalendarMethod, message.Exception, message.TeamsEmail, null, message.TeamsChatMessage);
                }
                catch (Exception ex)
                {
                    // Exceptions that interrupt the task are rethrown. Any other exception is
                    // recorded against the id, and the message comes back as Unknown with that
                    // exception attached.
                    if (TaskStateHandler.ShouldInterruptTask(exception: ex))
                    {
                        throw;
                    }
                    featureHelper.Logger.ErrorWithSource(ex, "has thrown an exception", nameof(TeamsChannelMessageBackupFeature), nameof(DecorateMessageWithActionAsync));

                    featureHelper.ErrorHandler.SetError(externalSourceId, ex);
                    return new DetailsBackupMessage(message.EmailMessage, action: Office365ChangeType.Unknown, messageCalendarMethod: message.MessageCalendarMethod, exception: ex);
                }
            })
            .ToListAsync();

    /// <summary>
    /// Returns true when there is no exception, or when every inner exception of an
    /// AggregateException is PreviewAttachmentNotFoundException. For example, an aggregate holding
    /// one PreviewAttachmentNotFoundException gives true. If it also holds any other exception, the
    /// result is false.
    /// </summary>
    private static bool ShouldProcess(Exception? messageException)
    {
        if(messageException is null)
        {
            return true;
        }

        if(messageException is AggregateException { InnerExceptions.Count: > 0 } aggregateException)
        {
            return aggregateException.InnerExceptions.All(exception => exception is PreviewAttachmentNotFoundException);
        }
        // Reached for non-aggregate exceptions and for empty aggregates. The as-cast yields null
        // for a non-aggregate, and an empty aggregate has no InnerException, so both give false.
        return (messageException as AggregateException)?.InnerException is PreviewAttachmentNotFoundException;
    }

    /// <summary>
    /// As an async iterator, nothing here runs until the consumer starts enumerating. Results are
    /// yielded only after every message has been saved. The final WaitForStagingAsync runs only if
    /// enumeration reaches the end.
    /// </summary>
    private async IAsyncEnumerable<ResultBackupMessage> ExecuteMessageFileOnFileSystem(IEnumerable<DetailsBackupMessage> teamsMessages, ICloudTask cloudTask, ProtectedObjectDetails container, FeatureHelper featureHelper, IEWSProvider ewsProviderLegacy, string channelGuid,
        [EnumeratorCancellation] CancellationToken cancellationToken, bool teamsProtectedApiSupported)
    {
        // Only Add messages come out of this step, so Delete, Ignore and Unknown messages are
        // never staged.
        teamsMessages = (await DetailsBackupMessageList(featureHelper, byType: teamsMessages.ToLookup(i => i.Action),
                ewsProviderLegacy: ewsProviderLegacy, teamsProtectedApiSupported: teamsProtectedApiSupported, cancellationToken: cancellationToken))
            .ToList();

        // Copied into a local so the per-message lambdas below capture one provider instance.
        var stageProvider = _stageProvider;

        // Only this branch attaches metadata responses. Without it, MetadataResponse stays null
        // from DetailsBackupMessageList.
        if (teamsProtectedApiSupported)
        {
            teamsMessages = (await SendMetadataFiles(teamsMessages.ToList(), container, featureHelper, cloudTask.CancellationSource.Token));
        }

        featureHelper.Logger.Verbose("Saving {Count} functions to file system", teamsMessages.Count());

        // The messages are staged on the runner of the channel's backup, and the staged versions
        // confirmed.
        var stages = await _saveFilesToFileSystemParallelRunner.RunParallelAsync(teamsMessages.ToList(), message => () => SaveFilesToFileSystemAsync(
            message, cloudTask, _saveFilesToFileSystemParallelRunner.OnThrottling, featureHelper, ewsProviderLegacy, stageProvider, cancellationToken, teamsProtectedApiSupported));

        // Confirmation is sent once for the whole batch of stages, and its results are then
        // streamed out one by one.
        foreach (var result in await SendConfirmationSavedFilesAsync(stages, cancellationToken, featureHelper))
        {
            yield return result;
        }

        // Runs after the last result has been yielded, waiting for staging before the iterator
        // completes.
        await _cloudService.WaitForStagingAsync("TeamsChannelMessageBackupFeature", "ExecuteMessageFileOnFileSystem",
            _featureHelper.Configuration.RetryTime, cloudTask.CancellationSource.Token);
    }

    /// <summary>
    /// Rebuilds each Add message with the attachment information from GetAttachmentsListAsync. Its
    /// metadata response and exception are cleared, so earlier errors are not carried forward.
    /// </summary>
    private async Task<List<DetailsBackupMessage>> DetailsBackupMessageList(FeatureHelper featureHelper, IEWSProvider ewsProviderLegacy, bool teamsProtectedApiSupported,
        ILookup<Office365ChangeType, DetailsBackupMessage> byType, CancellationToken cancellationToken)
    {
        var detailsMessageListWithAttachmentsInformation = (await GetAttachmentsListAsync(featureHelper, ewsProviderLegacy, teamsProtectedApiSupported, byType, cancellationToken));

        return detailsMessageListWithAttachmentsInformation.Select(detailsMessage =>
                new DetailsBackupMessage(detailsMessage.EmailMessage, detailsMessage.Action,
                    detailsMessage.AttachmentsInformation, detailsMessage.Guid, null,
                            detailsMessage.MessageCalendarMethod, null, detailsMessage.TeamsEmail, null, detailsMessage.TeamsChatMessage))
            .ToList();
    }

    /// <summary>
    /// Messages are handled one at a time. Those without attachments are returned unchanged. With
    /// the protected API, the existing AttachmentsInformation is kept; otherwise EWS is queried,
    /// and throttling is reported to the parallel runner.
    /// </summary>
    private async Task<List<DetailsBackupMessage>> GetAttachmentsListAsync(FeatureHelper featureHelper, IEWSProvider ewsProviderLegacy, bool teamsProtectedApiSupported, ILookup<Office365ChangeType, DetailsBackupMessage> byType, CancellationToken cancellationToken)
        => await byType[Office365ChangeType.Add].ToAsyncEnumerable().SelectAwait(async detailsMessage =>
        {
            featureHelper.Logger.Verbose("Get attachments information {UniqueId}", detailsMessage.EmailMessage.Id?.UniqueId);

            if (!detailsMessage.EmailMessage.HasAttachments)
            {
                return detailsMessage;
            }

            var attachmentsInformation = teamsProtectedApiSupported ? detailsMessage.AttachmentsInformation :
                await ewsProviderLegacy.GetAttachmentsInformationAsync(detailsMessage.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing id"), _saveFilesToFileSystemParallelRunner.OnThrottling);

            return new DetailsBackupMessage(detailsMessage.EmailMessage, detailsMessage.Action, attachmentsInformation, detailsMessage.Guid, null,
                detailsMessage.MessageCalendarMethod, null, detailsMessage.TeamsEmail, null, detailsMessage.TeamsChatMessage);
        }).ToListAsync(cancellationToken);

    /// <summary>
    /// Stages one message and reports the outcome as a StageBackupMessage whose boolean is true
    /// only after SaveAsync completes. Exceptions that interrupt the task propagate. Other failures
    /// come back as not-staged results.
    /// </summary>
    private async Task<StageBackupMessage> SaveFilesToFileSystemAsync(
        DetailsBackupMessage detailsBackupMessage, ICloudTask cloudTask, Action<TimeSpan> onThrottling, FeatureHelper featureHelper, IEWSProvider ewsProviderLegacy,
        IStageProvider stageProvider, CancellationToken cancellationToken, bool teamsApiSupported = true)
    {
        var uniqueId = detailsBackupMessage.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing id");

        try
        {
            // A null or invalid metadata response stops before any waiting or download. The result
            // is marked not staged but still lists the attachment names.
            if(detailsBackupMessage.MetadataResponse?.IsValid != true)
            {
                featureHelper.Logger.Verbose("Save to filesystem is failed for {UniqueId}", uniqueId);
                return new StageBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, false, detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid,
                    detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid, null, null, 0, detailsBackupMessage.TeamsEmail, detailsBackupMessage.TeamsChatMessage,
                    detailsBackupMessage.AttachmentsInformation.Select(at => at.Name).ToList());
            }

            // The check above already excludes null; this line only makes that explicit for later
            // uses.
            ArgumentNullException.ThrowIfNull(detailsBackupMessage.MetadataResponse);

            // Each message waits here until staging can proceed, so parallel saves can block
            // individually.
            await _cloudService.WaitForStagingAsync("TeamsChannelMessageBackupFeature", "SaveFilesToFileSystemAsync",
                _featureHelper.Configuration.RetryTime, cloudTask.CancellationSource.Token);

            featureHelper.Logger.Verbose("Start save to filesystem for {UniqueId}", uniqueId);

            // The legacy path downloads the raw message through EWS. Otherwise the Teams body is
            // encoded as UTF-16 (Encoding.Unicode) at two bytes per character, so a 10-character
            // body gives 20 bytes. A missing body throws and is handled by the general catch.
            var emailBytes = (teamsApiSupported is false) ? (await ewsProviderLegacy.GetMessageValueAsync(uniqueId, onThrottling, cancellationToken)) : Encoding.Unicode.GetBytes(detailsBackupMessage.TeamsEmail?.Body ?? throw new InvalidOperationException("Missing teams email body"));

            // Empty content is saved as Stream.Null, so the stage provider receives a zero-length
            // stream.
            await using var stream = emailBytes.Length is 0 ? Stream.Null : (Stream)new MemoryStream(emailBytes);
            // Fills a missing chat message from the bytes decoded as UTF-16, so the staged result
            // carries content. EWS bytes are decoded the same way.
            if(detailsBackupMessage.TeamsChatMessage is null && emailBytes.Length is not 0)
            {
                detailsBackupMessage.TeamsChatMessage = new ChatMessage { Body = new ItemBody { Content = Encoding.Unicode.GetString(emailBytes) } };
            }
            await stageProvider.SaveAsync(stream, detailsBackupMessage.MetadataResponse, cloudTask.CancellationSource.Token);

            featureHelper.Logger.Verbose("Finish save to filesystem for {UniqueId}", uniqueId);
            // Progress grows by the stream length, which equals emailBytes.Length, or 0 for
            // Stream.Null.
            featureHelper.SetProgress(cloudTask, transferSize: stream.Length);
            return new StageBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, true, detailsBackupMessage.MetadataResponse.ProtectedObjectGuid,
                detailsBackupMessage.MetadataResponse.ProtectedObjectVersionGuid, stageProvider.GetStageFilename(detailsBackupMessage.MetadataResponse.ProtectedObjectGuid,
                    detailsBackupMessage.MetadataResponse.ProtectedObjectVersionGuid), detailsBackupMessage.AttachmentsInformation, emailBytes.Length, detailsBackupMessage.TeamsEmail,
                    detailsBackupMessage.TeamsChatMessage, detailsBackupMessage.AttachmentsInformation.Select(at => at.Name).ToList());
        }
        catch(InvalidFileSizeException)
        {
            // The unique id fills both the Name and Id placeholders.
            featureHelper.Logger.Error("Files size don't match. File details: Name={UniqueId}.eml, TempGuid={TempGuid}, Id={DataMessageId}",
                    uniqueId, detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid, uniqueId);
            // Unlike the general catch, a size mismatch is only logged and is not recorded in
            // ErrorHandler.
            return new StageBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, false, detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid,
                detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid, null, null, 0, null, null, null);
        }
        catch(Exception ex)
        {
            // Only exceptions that interrupt the task escape; the rest are logged, recorded and
            // turned into a not-staged result.
            if(TaskStateHandler.ShouldInterruptTask(exception: ex))
            {
                throw;
            }
            featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception", nameof(TeamsChannelMessageBackupFeature), nameof(SaveFilesToFileSystemAsync));

            featureHelper.ErrorHandler.SetError(uniqueId, ex);
            return new StageBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, false, detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid,
                detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid, null, null, 0, null, null, null);
        }
    }

    /// <summary>
    /// Sends one metadata request per distinct message id and returns the messages with their
    /// responses attached. If an id occurs more than once, only its last entry is sent. The earlier
    /// entries stay without a response, so SaveFilesToFileSystemAsync reports them as not staged.
    /// </summary>
    private async Task<List<DetailsBackupMessage>> SendMetadataFiles(
    IReadOnlyCollection<DetailsBackupMessage> detailsBackupMessageList, ProtectedObjectDetails container, FeatureHelper featureHelper, CancellationToken token)
    {
        try
        {
            // Groups keep input order, and g.Last() is the final entry for an id. For example,
            // input A1, A2, B gives group A (A1 kept, A2 sent) and group B (B sent).
            var detailsBackupMessageWithChannelId = detailsBackupMessageList
                .GroupBy(x => x.EmailMessage.Id.UniqueId)
                .Select(g => (EmailMessage: g.Last(), DetailsMessages: g.ToArray()))
                .ToList();

            // The returned list starts with the other versions of each message, unchanged and without
            // metadata. The one sent is then appended with its response, for each metadata response
            // received.
            var result = detailsBackupMessageWithChannelId
                .SelectMany(b => b.DetailsMessages[..^1])
                .ToList();
            
            // Exactly one message per id, which is the one whose metadata is requested.
            var onlyLastVersionDetailsBackupMessages = detailsBackupMessageWithChannelId
                .Select(b => b.EmailMessage).ToList();
            
            // Ids are distinct after grouping, so this ToDictionary cannot hit a duplicate key.
            var onlyLastVersionDetailsBackupMessagesById = onlyLastVersionDetailsBackupMessages
                .ToDictionary(x => x.EmailMessage.Id.UniqueId);
            
            // Each request names the file "<id>.eml" inside the container. Modification and sent
            // times become Unix milliseconds through DateTimeOffset, which applies the local
            // offset unless the DateTime kind is Utc.
            var fileMetadataRequests = onlyLastVersionDetailsBackupMessagesById.Values
                .Select(email => new FileMetadataRequest(email.EmailMessage.Id.UniqueId, $"{email.EmailMessage.Id.UniqueId}.eml", container.Guid,
                    ProtectedObjectType.TeamsChannelMessage, string.Empty, new DateTimeOffset(email.EmailMessage.LastModifiedTime).ToUnixTimeMilliseconds(),
                    metadata: new EmailMetadata
                    {
                        Date = new DateTimeOffset(email.EmailMessage.DateTimeSent).ToUnixTimeMilliseconds(),
                        From = email.TeamsEmail.DisplayName,
                        Subject = email.EmailMessage.Subject,
                        Body = email.TeamsEmail.Body,
                        HasAttachment = email.EmailMessage.HasAttachments,
                        Attachments = email.AttachmentsInformation.Select(a => new EmailMetadata.EmailAttachment { Name = a.Name, Size = a.Size }).ToList(),
                        Calendar = new EmailMetadata.EmailCalendar { Method = email.MessageCalendarMethod ?? string.Empty },
                        Teams = new EmailMetadata.EmailTeam
                        {
                            IdTeam = email.TeamsEmail.TeamId,
                            IdChannel = email.TeamsEmail.ChannelId,
                            IdMessage = email.TeamsEmail.MessageId,
                            IdParentMessage = email.TeamsEmail.ParentMessageId,
                            ChannelType = email.TeamsEmail.ChannelType,
                            DisplayName = email.TeamsEmail.DisplayName,
                            Initials = email.TeamsEmail.Initials,
                            ExternalApi = email.TeamsEmail.ExternalApi
                        }
                    }))
                .ToList();

            // Responses are streamed and matched back by ExternalSourceId. An unknown id throws
            // KeyNotFoundException, which the catch below handles. A message that receives no
            // response is left out of the result.
            await foreach (var fileMetadataResponse in _restService.SendMetadataFilesAsync(fileMetadataRequests, token))
            {
                // The response is attached to the last version that was sent, not to the earlier
                // duplicates.
                var detailsBackupMessage = onlyLastVersionDetailsBackupMessagesById[fileMetadataResponse.ExternalSourceId];
                result.Add(new DetailsBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, 
                    detailsBackupMessage.AttachmentsInformation, detailsBackupMessage.Guid, fileMetadataResponse, detailsBackupMessage.MessageCalendarMethod, null, detailsBackupMessage.TeamsEmail, null, detailsBackupMessage.TeamsChatMessage));
            }

            // Order is the earlier duplicates first, then the sent messages in response order.
            return result;
        }
        catch (Exception ex)
        {
            // Exceptions that interrupt the task are rethrown so the whole task stops.
            if (TaskStateHandler.ShouldInterruptTask(exception: ex))
            {
                throw;
            }
            // For a NullReferenceException the whole input list is logged as structured data,
            // which helps show which message held the null.
            if (ex is NullReferenceException)
            {
                featureHelper.Logger.ErrorWithSource(exception: ex, "has thrown an exception for object: {@fileMetadata}",
                    nameof(TeamsChannelMessageBackupFeature), nameof(SendMetadataFiles), detailsBackupMessageList);
            }
            else
            {
                featureHelper.Logger.ErrorWithSource(exception: ex, "has thrown an exception", nameof(TeamsChannelMessageBackupFeature), nameof(SendMetadataFiles));
            }

            // On failure every input message is returned with the exception and no metadata
            // response, so each one later fails staging.
            return detailsBackupMessageList.Select(detailsBackupMessage => new DetailsBackupMessage
                (detailsBackupMessage.EmailMessage, action: detailsBackupMessage.Action, exception: ex,
                    messageCalendarMethod: detailsBackupMessage.MessageCalendarMethod)).ToList();
        }
    }
}

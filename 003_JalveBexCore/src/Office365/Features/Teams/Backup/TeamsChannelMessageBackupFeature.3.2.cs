/*
 * Stages Teams channel messages for backup and reports the outcome of each message.
 * ExecuteMessageFileOnFileSystem is the main path. It collects attachment information, registers
 * file metadata with the REST service through SendMetadataFiles, and writes each message body to
 * the stage provider through SaveFilesToFileSystemAsync, yielding one result per message.
 * DecorateMessageWithActionAsync chooses a Delete, Create, Ignore or Unknown action from the
 * protected objects found by external id. Per-message failures are logged, recorded on the
 * ErrorHandler and turned into unsuccessful results, except where
 * TaskStateHandler.ShouldInterruptTask says to rethrow. SendSynchronizationTokensAsync sends the
 * tokens as optional task properties.
 */
#region

using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Cloud.Providers.RestService;
using JalveBex.Core.Data.Configurations;
using JalveBex.Core.Data.Models;
using JalveBex.Core.Data.Providers.Database;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Infrastructure.Handlers.Checkpoint;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Security;
using JalveBex.Core.Infrastructure.Services.Execution;
using JalveBex.Core.Infrastructure.Services.Execution.Parallel;
using JalveBex.Core.Infrastructure.Services.Execution.Runner;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Request;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Exceptions;
using JalveBex.Core.Office365.Extensions;
using JalveBex.Core.Office365.Features.Teams.Pipeline;
using JalveBex.Core.Office365.Handlers.Checkpoint;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Services.Enumeration;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Services.Checkpoint.Delta;
using JalveBex.Core.Services.Checkpoint.Details;
using JalveBex.Core.Services.Checkpoint.Teams;
using JalveBex.Core.Services.Checkpoint.TeamsChannelMessage;
using JalveBex.Core.Services.Monitoring;
using JalveBex.Core.Tasks;
using EnumsNET;
using LinqKit;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Newtonsoft.Json;
using Serilog.Context;
using System.Net.Http;
using static JalveBex.Core.Cloud.Services.CommandService;
using static JalveBex.Core.Infrastructure.Extensions.StopwatchExtension;
#endregion

namespace JalveBex.Core.Office365.Features.Teams.Backup;

public partial class TeamsChannelMessageBackupFeature : BackupFeatureBase, IBackupTask
{
    /// <summary>
    /// Converts every token to its string form under the same key and PATCHes the set as optional
    /// properties of the task identified by cloudTask.Guid. A rejected send is only logged at Error
    /// level and never thrown, so the caller cannot tell whether the tokens were stored.
    /// </summary>
    private async Task SendSynchronizationTokensAsync(
        IReadOnlyDictionary<string, SynchronizationToken> synchronizationTokens, ICloudTask cloudTask, FeatureHelper featureHelper)
    {
        featureHelper.Logger.Verbose("Sending synchronization states {DictSynchronizationStates}", synchronizationTokens);
        var isSynchronizationSent = await _restService.SendOptionalPropertiesAsync(cloudTask.Guid, synchronizationTokens.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString()),
            HttpMethod.Patch, cloudTask.CancellationSource.Token);
        if (isSynchronizationSent)
        {
            featureHelper.Logger.Verbose("Agent has sent {Count} synchronization states", synchronizationTokens.Count);
            return;
        }
        
        featureHelper.Logger.Error("Agent has not sent {Count} synchronization states", synchronizationTokens.Count);
    }
    /// <summary>
    /// Keeps only the results whose BackedUp is false and keys them by their EWS UniqueId. When
    /// every result is backed up, the lookup indexer yields an empty sequence and the dictionary is
    /// empty. A message with a null id throws InvalidOperationException, and two results with the
    /// same id make ToDictionary throw.
    /// </summary>
    private Dictionary<string, DTO.EWS.EmailMessage> GetUnprotectedObjects(
        IEnumerable<ResultBackupMessage> backupDriveItemsList)
    {
        return backupDriveItemsList
            .ToLookup(i => i.BackedUp)[false].ToDictionary(kvp => ((ServiceId?)kvp.EmailMessage.Id)?.UniqueId ?? throw new InvalidOperationException("Email id is null"),
        value => value.EmailMessage);
    }

    /// <summary>
    /// Processes the messages one at a time, because SelectAwait awaits each one before starting
    /// the next, and keeps the input order. A Delete action stays Delete and every other action
    /// becomes Create. The guid of the last protected object returned is passed on as the channel
    /// guid, or null when the lookup finds nothing.
    /// </summary>
    private async Task<IReadOnlyCollection<DetailsBackupMessage>> DecorateMessageWithActionAsync(
        ITeamsCloudTask cloudTask, FeatureHelper featureHelper, IEnumerable<DetailsBackupMessage> messages) =>
        await messages
            .ToAsyncEnumerable()
            .SelectAwait(async message =>
            {
                // A message already carrying an exception is returned unchanged unless
                // ShouldProcess accepts that exception.
                if (message.Exception != null && !ShouldProcess(message.Exception)) return message;
                // The id is read outside the try block, so a message with a null id ends the whole
                // enumeration instead of becoming an Unknown result.
                var externalSourceId = ((ServiceId?) message.EmailMessage.Id)?.UniqueId ?? throw new ArgumentNullException(nameof(message.EmailMessage.Id));
                try
                {
                    featureHelper.Logger.Verbose("Start decorate message {ExternalSourceId}", externalSourceId);
                    var action = message.Action == Office365ChangeType.Delete ? Office365ChangeType.Delete : Office365ChangeType.Create;
                    var result = await _restService.GetProtectedObjectsByExternalIdAsync(externalSourceId, cloudTask.CancellationSource.Token);
                    // Null when the lookup returns no protected objects. The Delete check below
                    // relies on result.Count, not on this value.
                    var channelGuid = result.LastOrDefault()?.Guid;
                    //If an action is Delete and there is no equivalent in SELRIDOR, let core ignore the message
                    featureHelper.Logger.Verbose("Finish Decorate message {ExternalSourceId} - {Action}", externalSourceId, action);
                    return new DetailsBackupMessage(
                        message.EmailMessage,
                        action == Office365ChangeType.Delete && result.Count == 0 ? Office365ChangeType.Ignore : action,
                        null, channelGuid, null, message.MessageCalendarMethod, message.Exception, message.TeamsEmail,
                        null, message.TeamsChatMessage);
                }
                catch (Exception e)
                {
                    // Exceptions that must stop the task propagate. Every other exception is
                    // recorded against the external id, and the message becomes Unknown with the
                    // exception attached and its Teams email and chat message dropped.
                    if (TaskStateHandler.ShouldInterruptTask(e)) throw;
                    featureHelper.Logger.ErrorWithSource(e, "has thrown an exception", nameof(TeamsChannelMessageBackupFeature), nameof(DecorateMessageWithActionAsync));
                    featureHelper.ErrorHandler.SetError(externalSourceId, e);
                    return new DetailsBackupMessage(
                        message.EmailMessage,
                        Office365ChangeType.Unknown,
                        null, null, null, message.MessageCalendarMethod, e, null, null, null);
                }
            }).ToListAsync();

    /// <summary>
    /// Accepts a null exception, or an AggregateException whose inner exceptions are all
    /// PreviewAttachmentNotFoundException. For example, two wrapped
    /// PreviewAttachmentNotFoundException instances return true, but adding one IOException returns
    /// false.
    /// </summary>
    private static bool ShouldProcess(Exception messageException)
    {
        if (messageException == null) return true;
        if (messageException is AggregateException { InnerExceptions: { Count: > 0 } } aggregateException)
            return aggregateException.InnerExceptions.All(exception => exception is PreviewAttachmentNotFoundException);

        // Reached only for non-aggregate exceptions or an AggregateException with no inner
        // exceptions. In both cases this pattern fails, so even an unwrapped
        // PreviewAttachmentNotFoundException returns false.
        return messageException is AggregateException { InnerException: PreviewAttachmentNotFoundException };
    }

    /// <summary>
    /// Yields results lazily, so staging happens only as the caller enumerates. Messages without
    /// attachments, or whose action is Delete or Update, are saved directly. Messages with
    /// attachments get a checkpoint record around their save.
    /// </summary>
    private async IAsyncEnumerable<ResultBackupMessage> ExecuteMessageFileOnFileSystem(
        IEnumerable<DetailsBackupMessage> teamsMessages, ICloudTask cloudTask, ProtectedObjectDetails container,
        FeatureHelper featureHelper, IEWSProvider ewsProvider, string? channelGuid,
        [EnumeratorCancellation] CancellationToken cancellationToken, bool teamsProtectedApiSupported)
    {
        // GetAttachmentsListAsync keeps only Add entries, so this list holds only messages whose
        // action is Add. Without a channelGuid every message falls under container.Guid and forms
        // one group. With a channelGuid each message gets its own group keyed by its UniqueId, so
        // SendMetadataFiles runs once per message.
        var detailsBackupMessageList = (await DetailsBackupMessageList(featureHelper, ewsProvider, teamsProtectedApiSupported, teamsMessages.ToLookup(i => i.Action, i => i), cancellationToken)).ToLookup(
            i =>
                channelGuid == null
                    ? container.Guid
                    : ((ServiceId?) i.EmailMessage.Id)?.UniqueId ?? throw new ArgumentNullException(nameof(i.EmailMessage.Id)));

        foreach (var messageLookup in detailsBackupMessageList)
        {
            // Returns duplicate ids without a metadata response, followed by the unique messages
            // carrying their service response.
            var message = await SendMetadataFiles(messageLookup.ToList(), container, featureHelper, cancellationToken);

            var nonAttachments = message.Where(i => i.Action == Office365ChangeType.Delete ||
                                                    i.Action == Office365ChangeType.Update ||
                                                    i.EmailMessage is {HasAttachments: false}).ToList();
            foreach (var nonAttachment in nonAttachments)
            {
                // Passes a no-op throttling callback and relies on the default teamsApiSupported
                // of true, so the body comes from TeamsEmail rather than EWS.
                var result = await SaveFilesToFileSystemAsync(nonAttachment, cloudTask, _ => {},
                    featureHelper, ewsProvider, _stageProvider, cancellationToken);
                featureHelper.Logger.Verbose("Return non attachment from Stage result {@result}",
                    result.Serialize(Formatting.None));
                // Non-attachment results are yielded whether or not the save succeeded.
                yield return MapToResultMessage(result);
            }

            // The messages left here are the Add messages that have attachments.
            foreach (var detailsBackupMessage in message.Except(nonAttachments))
            {
                // AttachmentsSize is the summed estimate divided by one million. For example,
                // 1_500_000 plus 2_000_000 gives 3 when EstimatedSize is an integer type, because
                // the division then truncates.
                var channelMessageBackupJobContext = new Checkpoint
                {
                    BillingCounter = new BillingCounter
                    {
                        AttachmentsSize = detailsBackupMessage.AttachmentsInformation.Sum(i => i.EstimatedSize) / 1_000_000
                    },
                    TaskId = cloudTask.Guid,
                    Status = CheckpointStatus.InProgress,
                    ObjectId = detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid,
                    Command = CommandType.TeamsBackupStage,
                    BusinessId = channelGuid
                };
                // The record is written as InProgress before the save, so a run that stops
                // mid-save leaves an InProgress checkpoint behind.
                await _checkpoint.UpsertAsync(channelMessageBackupJobContext, cancellationToken);

                var result = await SaveFilesToFileSystemAsync(detailsBackupMessage, cloudTask, _ => {},
                    featureHelper, ewsProvider, _stageProvider, cancellationToken);

                channelMessageBackupJobContext.Status = result.Success ? CheckpointStatus.Success : CheckpointStatus.Fail;
                await _checkpoint.UpsertAsync(channelMessageBackupJobContext, cancellationToken);
                // Failed attachment messages are not yielded, unlike the failed non-attachment
                // messages above.
                if (!result.Success)
                {
                    featureHelper.Logger.Information("Failed to save message to staging");
                    continue;
                }
                yield return MapToResultMessage(result);
            }
        }
    }
    /// <summary>
    /// Rebuilds each Add message with its attachment information, clearing any exception and
    /// metadata response, before SendMetadataFiles runs.
    /// </summary>
    private async Task<List<DetailsBackupMessage>> DetailsBackupMessageList(FeatureHelper featureHelper, IEWSProvider ewsProvider,
        bool teamsProtectedApiSupported, ILookup<Office365ChangeType, DetailsBackupMessage> byType,
        CancellationToken cancellationToken)
    {
        var result = await GetAttachmentsListAsync(featureHelper, ewsProvider, teamsProtectedApiSupported, byType, cancellationToken);

        return result.Select(detailsMessage =>
            new DetailsBackupMessage(detailsMessage.EmailMessage, detailsMessage.Action,
                detailsMessage.AttachmentsInformation, detailsMessage.Guid, null,
                detailsMessage.MessageCalendarMethod, null, detailsMessage.TeamsEmail,
                null, detailsMessage.TeamsChatMessage)).ToList();
    }

    /// <summary>
    /// Reads only the Add entries of the lookup, one at a time. A message without attachments is
    /// returned as it is.
    /// </summary>
    private async Task<List<DetailsBackupMessage>> GetAttachmentsListAsync(FeatureHelper featureHelper, IEWSProvider ewsProvider, 
        bool teamsProtectedApiSupported, ILookup<Office365ChangeType, DetailsBackupMessage> byType, CancellationToken cancellationToken)
    {
        return
            await byType[Office365ChangeType.Add].ToAsyncEnumerable()
                .SelectAwait(async detailsMessage =>
                {
                    featureHelper.Logger.Verbose("Get attachments information {UniqueId}", ((ServiceId?) detailsMessage.EmailMessage.Id)?.UniqueId);

                    if (!detailsMessage.EmailMessage.HasAttachments)
                        return detailsMessage;

                    // When the protected Teams API is supported, the attachment information
                    // already on the message is reused. Otherwise EWS fetches it, reporting
                    // throttling to the parallel runner's OnThrottling.
                    var attachmentsInformation = teamsProtectedApiSupported
                        ? detailsMessage.AttachmentsInformation 
                        : await ewsProvider.GetAttachmentsInformationAsync(((ServiceId?) detailsMessage.EmailMessage.Id)?.UniqueId ?? throw new InvalidOperationException("Missing id"), _saveFilesToFileSystemParallelRunner.OnThrottling);

                    return new DetailsBackupMessage(detailsMessage.EmailMessage, detailsMessage.Action, attachmentsInformation,
                        detailsMessage.Guid, null, detailsMessage.MessageCalendarMethod, null, detailsMessage.TeamsEmail,
                        null, detailsMessage.TeamsChatMessage);
                }).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns an unsuccessful StageBackupMessage instead of throwing for every handled failure.
    /// Only a successful save carries the stage filename, attachment information and byte count.
    /// </summary>
    private async Task<StageBackupMessage> SaveFilesToFileSystemAsync(DetailsBackupMessage detailsBackupMessage,
        ICloudTask cloudTask, Action<TimeSpan> onThrottling, FeatureHelper featureHelper, IEWSProvider ewsProvider, 
        IStageProvider stageProvider, CancellationToken cancellationToken, bool teamsApiSupported = true)
    {
        var uniqueId = ((ServiceId?) detailsBackupMessage.EmailMessage.Id)?.UniqueId ?? throw new InvalidOperationException("Missing id");

        try
        {
            // A missing or invalid metadata response means the service did not register the file,
            // so nothing is staged. The attachment names are still kept.
            if (detailsBackupMessage.MetadataResponse is not {IsValid: true})
            {
                featureHelper.Logger.Verbose("Save to filesystem is failed for {UniqueId}", uniqueId);
                return new StageBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, false,
                    detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid, detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid,
                    null, null, 0, detailsBackupMessage.TeamsEmail, detailsBackupMessage.TeamsChatMessage,
                    detailsBackupMessage.AttachmentsInformation.Select(at => at.Name).ToList());
            }

            // Cannot throw after the IsValid check above; it only asserts non-null for the
            // dereferences that follow.
            ArgumentNullException.ThrowIfNull(detailsBackupMessage.MetadataResponse);

            // Blocks until staging is available, using the configured RetryTime and the task's own
            // cancellation token rather than the parameter token.
            await _cloudService.WaitForStagingAsync(nameof(TeamsChannelMessageBackupFeature), nameof(SaveFilesToFileSystemAsync),
                _featureHelper.Configuration.RetryTime, cloudTask.CancellationSource.Token);

            featureHelper.Logger.Verbose("Start save to filesystem for {UniqueId}", uniqueId);

            // With the Teams API the body is encoded as UTF-16 through Encoding.Unicode. A missing
            // body throws InvalidOperationException, which the general catch turns into a recorded
            // error.
            var emailBytes = !teamsApiSupported
                ? await ewsProvider.GetMessageValueAsync(uniqueId, onThrottling, cancellationToken)
                : Encoding.Unicode.GetBytes(detailsBackupMessage.TeamsEmail?.Body ?? throw new InvalidOperationException("Missing teams email body"));

            // An empty body is saved as Stream.Null, so progress advances by 0 bytes.
            await using var stream = emailBytes.Length != 0 ? new MemoryStream(emailBytes) : Stream.Null;

            // Fills a missing chat message by decoding the same bytes with Encoding.Unicode. The
            // later result then carries the body text.
            if (detailsBackupMessage.TeamsChatMessage == null && emailBytes.Length != 0)
                detailsBackupMessage.TeamsChatMessage = new ChatMessage { Body = new ItemBody { Content = Encoding.Unicode.GetString(emailBytes) } };

            await stageProvider.SaveAsync(stream, detailsBackupMessage.MetadataResponse, cloudTask.CancellationSource.Token);
            featureHelper.Logger.Verbose("Finish save to filesystem for {UniqueId}", uniqueId);
            featureHelper.SetProgress(cloudTask, stream.Length);
            
            return new StageBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, true,
                detailsBackupMessage.MetadataResponse.ProtectedObjectGuid, detailsBackupMessage.MetadataResponse.ProtectedObjectVersionGuid,
                stageProvider.GetStageFilename(detailsBackupMessage.MetadataResponse.ProtectedObjectGuid, detailsBackupMessage.MetadataResponse.ProtectedObjectVersionGuid),
                detailsBackupMessage.AttachmentsInformation, emailBytes.Length, detailsBackupMessage.TeamsEmail, detailsBackupMessage.TeamsChatMessage,
                detailsBackupMessage.AttachmentsInformation.Select(at => at.Name).ToList());
        }
        catch (InvalidFileSizeException)
        {
            featureHelper.Logger.Error("Files size don't match. " +
                                "File details: Name={UniqueId}.eml, TempGuid={TempGuid}, Id={DataMessageId}",
                uniqueId, detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid, uniqueId);
            return new StageBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, false,
                detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid, 
                detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid,
                null, null, 0, null, null, null);
        }
        catch (Exception e)
        {
            // Any other failure is recorded on the ErrorHandler under the message's unique id,
            // unless it must interrupt the task, in which case it propagates.
            if (TaskStateHandler.ShouldInterruptTask(e)) throw;

            featureHelper.Logger.Error(e, "{FeatureName} --- {MethodName} has thrown an exception", 
                "ArchiveMailboxBackup", nameof(SaveFilesToFileSystemAsync));
            featureHelper.ErrorHandler.SetError(uniqueId, e);
            return new StageBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, false,
                detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid,
                detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid,
                null, null, 0, null, null, null);
        }
    }

    /// <summary>
    /// Groups messages by UniqueId and sends one metadata request per distinct id. For example,
    /// with A, A, B the second A is returned without a response, while the first A and B are
    /// returned with theirs, in the order the service streams responses back. Messages without a
    /// response later fail the IsValid check in SaveFilesToFileSystemAsync.
    /// </summary>
    private async Task<List<DetailsBackupMessage>> SendMetadataFiles(IReadOnlyCollection<DetailsBackupMessage> detailsBackupMessageList, 
        ProtectedObjectDetails container, FeatureHelper featureHelper, CancellationToken token)
    {
        try
        {
            var messageList = detailsBackupMessageList
                .GroupBy(attachment => attachment.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Message id missing"))
                .Select(messages => new { Message = messages.First(), Duplicates = messages.Skip(1).ToArray() })
                .ToList();

            var result = messageList.SelectMany(listsDetailsMessages => listsDetailsMessages.Duplicates)
                .Select(detailsMessage =>
                        new DetailsBackupMessage(detailsMessage.EmailMessage, detailsMessage.Action,
                            detailsMessage.AttachmentsInformation, detailsMessage.Guid, null,
                            detailsMessage.MessageCalendarMethod, null,
                            detailsMessage.TeamsEmail, null, detailsMessage.TeamsChatMessage))
                .ToList();

            var uniqueMessages = messageList.Select(listsDetailsMessages => listsDetailsMessages.Message).ToList();

            // Maps each response back to its message by ExternalSourceId. A response with an
            // unknown id throws KeyNotFoundException, which the catch below handles. A message for
            // which no response comes back is missing from the result.
            var tmp = uniqueMessages.ToDictionary(kvp => kvp.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Message id missing"));

            // Each request names the file after the id with an .eml extension and declares a
            // ContentLength of 0. The timestamp is local time formatted with the invariant
            // culture, and versioning is enabled at version 2.
            var selridorMetadataFiles = tmp.Values.Select(file => new FileMetadataRequest
            {
                FileName =
                    $"{file.EmailMessage.Id?.UniqueId}.eml" ?? throw new InvalidOperationException("Message unique id missing"),
                ContentLength = 0,
                ExternalSourceId = file.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Message unique id missing"),
                BackupType = BackupType.Incremental.TryAsString() ?? "Unknown",
                ClientTimestamp = DateTime.Now.ToString(DateTimeFormatInfo.InvariantInfo),
                Metadata = container.ToMetadataString(featureHelper.Configuration),
                MachineId = featureHelper.Configuration.MachineId,
                IsArchive = false,
                IsArchiveMailbox = false,
                EnableVersioning = true,
                Version = 2
            }).ToList();

            await foreach (var selridorFileResponse in _restService.SendMetadataFilesAsync(selridorMetadataFiles, token))
            {
                var detailsMessage = tmp[selridorFileResponse.ExternalSourceId];
                result.Add(new DetailsBackupMessage(detailsMessage.EmailMessage, detailsMessage.Action,
                    detailsMessage.AttachmentsInformation, detailsMessage.Guid, selridorFileResponse,
                    detailsMessage.MessageCalendarMethod, null,
                    detailsMessage.TeamsEmail, null, detailsMessage.TeamsChatMessage));
            }

            return result;
        }
        catch (Exception ex)
        {
            // On failure the whole input list is returned with its exceptions cleared and its
            // MetadataResponse kept as received. Input built by DetailsBackupMessageList has a
            // null response, so every message in the group is then staged as unsuccessful.
            if (TaskStateHandler.ShouldInterruptTask(ex)) throw;
            // For a NullReferenceException the input list is logged as a structured object to show
            // which message was involved.
            if (ex is NullReferenceException)
            {
                featureHelper.Logger.ErrorWithSource(ex, "has thrown an exception for object: {@fileMetadata}", nameof(TeamsChannelMessageBackupFeature), nameof(SendMetadataFiles), detailsBackupMessageList);
            }
            else
            {
                featureHelper.Logger.ErrorWithSource(ex, "has thrown an exception", nameof(TeamsChannelMessageBackupFeature), nameof(SendMetadataFiles));
            }

            return detailsBackupMessageList.Select(kvp => new DetailsBackupMessage(kvp.EmailMessage, kvp.Action,
                kvp.AttachmentsInformation,
                kvp.Guid, kvp.MetadataResponse, kvp.MessageCalendarMethod, null,
                kvp.TeamsEmail, null, kvp.TeamsChatMessage)).ToList();
        }
    }
}

/*
 * Helpers of the Teams user chat backup that turn chat messages into stored items.
 * SendMetadataFiles keeps only the newest message for each unique id, sends one metadata request
 * per kept message, and pairs each response back to its message. SaveFilesToFileSystemAsync writes
 * a message's content to the stage provider only when its metadata response is valid. FinishFlow
 * then reports progress and clears or logs the outcome for each result. Failures become messages
 * marked not backed up rather than thrown, except exceptions for which ShouldInterruptTask is
 * true, which are rethrown or not caught.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using JalveBex.Core.Abstractions;
using JalveBex.Core.Boilerplate;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Items.Teams.Messages.Messages.BackupMessages;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Akka;
using Akka.Streams.Dsl;

namespace JalveBex.Core.Office365.Features.Teams.Backup;

public partial class TeamsUserChatsBackupFeature : BackupFeatureBase, IBackupTask
{
    /// <summary>
    /// Returns true when there is no exception, or when it is an AggregateException whose inner
    /// exceptions are all PreviewAttachmentNotFoundException; an aggregate holding one of those
    /// plus an IOException gives false.
    /// </summary>
    private static bool ShouldProcess(Exception? messageException)
    {
        if (messageException == null)
        {
            return true;
        }

        // For any exception that is not an AggregateException this is null, so the final check
        // compares null and returns false.
        var aggregateException = messageException as AggregateException;
        // An aggregate with an empty InnerExceptions list skips this branch, and its
        // InnerException is null, so it also yields false.
        if (aggregateException?.InnerExceptions is { Count: > 0 })
        {
            return aggregateException.InnerExceptions.All(exception =>
                exception is PreviewAttachmentNotFoundException);
        }

        return aggregateException?.InnerException is PreviewAttachmentNotFoundException;
    }

    /// <summary>
    /// Stream stage that passes each result through unchanged and only has side effects.
    /// </summary>
    private Flow<ResultBackupMessage, ResultBackupMessage, NotUsed> FinishFlow(IUserCloudTask cloudTask,
        FeatureHelper featureHelper)
        => Flow.FromFunction((ResultBackupMessage current) =>
        {
            if (current.BackedUp)
            {
                // Counts one processed item for each message that was backed up.
                _featureHelper.SetProgress(cloudTask, counter: new Counter(processed: 1));
                featureHelper.Logger.Debug("{FileType} '{EmailId}', action '{Action}', status 'completed'",
                    ProtectedObjectType.TeamsChatMessage, current.EmailMessage.Id?.UniqueId, current.Action);
                // A backed-up message without an id throws here, inside the stream stage, instead
                // of clearing an error.
                featureHelper.ErrorHandler.ClearError(current.EmailMessage.Id?.UniqueId ??
                                                      throw new InvalidOperationException("Missing id"));
            }
            else
            {
                featureHelper.Logger.Error("{FileType} '{EmailId}', action '{Action}', status 'failed'",
                    ProtectedObjectType.TeamsChatMessage, current.EmailMessage.Id?.UniqueId, current.Action);
            }

            return current;
        });


    /// <summary>
    /// Takes the first letter of the given name and of the surname; a null part adds nothing, so
    /// GivenName "Ann" with a null Surname gives "A".
    /// </summary>
    private static string GetInitials(User sender) =>
        $"{sender.GivenName?.Substring(0, 1)}{sender.Surname?.Substring(0, 1)}";

    /// <summary>
    /// Uses the chat topic as the display name when it is set; otherwise the name is built from the
    /// members.
    /// </summary>
    private static TeamsChatMetadata CreateMetadata(Chat chat)
    {
        var displayName = chat.Topic;
        var members = chat.Members.Select(x => x.ToTeamsChatMember()).ToList();

        if (displayName != null)
        {
            return new TeamsChatMetadata
            {
                Id = chat.Id,
                Type = chat.ChatType,
                DisplayName = displayName,
                Members = members
            };
        }

        // The index is compared with the member count so that ", " goes only between names;
        // members Ann, Bob and a remote member give "Ann, Bob, Remote user".
        var i = 0;
        var displayNameBuilder = new StringBuilder();
        foreach (var conversationMember in chat.Members)
        {
            var member = conversationMember.ToTeamsChatMember();

            // Remote members are listed as "Remote user" in place of their display name.
            displayNameBuilder.Append(member.MemberType is not TeamsChatMemberType.Remote
                ? conversationMember.DisplayName
                : "Remote user");

            if (i < chat.Members.Count - 1)
            {
                displayNameBuilder.Append(", ");
            }

            i++;
        }

        displayName = displayNameBuilder.ToString();

        return new TeamsChatMetadata
        {
            Id = chat.Id,
            Type = chat.ChatType,
            DisplayName = displayName,
            Members = members
        };
    }

    /// <summary>
    /// Content comes from TeamsEmail.Body when teamsApiSupported is true; otherwise it is fetched
    /// through the legacy EWS provider by unique id. The result carries the success flag, the stage
    /// file name and the byte count that later stages rely on.
    /// </summary>
    private async Task<StageBackupMessage> SaveFilesToFileSystemAsync(DetailsBackupMessage detailsBackupMessage,
        ICloudTask cloudTask, Action<TimeSpan> onThrottling, FeatureHelper featureHelper,
        IEWSProviderLegacy ewsProviderLegacy, IStageProvider stageProvider, CancellationToken cancellationToken,
        bool teamsApiSupported = true)
    {
        try
        {
            // A null or invalid metadata response, which SendMetadataFiles gives to duplicates and
            // failed batches, returns a failed result without staging anything.
            if (detailsBackupMessage.MetadataResponse is not
                { IsValid: true })
            {
                featureHelper.Logger.Verbose("Save to filesystem is failed for {UniqueId}",
                    detailsBackupMessage.EmailMessage.Id?.UniqueId);
                return new StageBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, false,
                    detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid,
                    detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid, null,
                    detailsBackupMessage.AttachmentsInformation, 0, detailsBackupMessage.TeamsEmail,
                    detailsBackupMessage.TeamsChatMessage,
                    detailsBackupMessage.AttachmentsInformation.Select(at => at.Name).ToList());
            }

            featureHelper.Logger.Verbose("Start save to filesystem for {UniqueId}",
                detailsBackupMessage.EmailMessage.Id?.UniqueId);
            // Waits for staging to be available before the content is read; this uses the task's
            // cancellation source token.
            await _cloudService.WaitForStagingAsync("TeamsUserChatsBackupFeature", "SaveFilesToFileSystemAsync",
                _featureHelper.Configuration.RetryTime, cloudTask.CancellationSource.Token);

            // Encoding.Unicode is UTF-16 little endian, so a body of 5 characters gives 10 bytes.
            // A missing body or id throws here and ends in the general catch.
            var emailBytes = teamsApiSupported
                ? Encoding.Unicode.GetBytes(detailsBackupMessage.TeamsEmail?.Body ??
                                            throw new InvalidOperationException("Missing body"))
                : await ewsProviderLegacy.GetMessageValueAsync(
                    detailsBackupMessage.EmailMessage.Id?.UniqueId ??
                    throw new InvalidOperationException("Missing id"), onThrottling, cancellationToken);

            // Empty content is saved through Stream.Null, so an empty staged file is still
            // written.
            await using Stream stream = emailBytes.Length != 0
                ? new MemoryStream(emailBytes)
                : Stream.Null;

            await stageProvider.SaveAsync(stream, detailsBackupMessage.MetadataResponse,
                cloudTask.CancellationSource
                    .Token);

            featureHelper.Logger.Verbose("Finish save to filesystem for {UniqueId}",
                detailsBackupMessage.EmailMessage.Id?.UniqueId ?? string.Empty);

            // Progress is measured by the stream length, which is 0 when Stream.Null was used.
            featureHelper.SetProgress(cloudTask, stream.Length);

            // The earlier pattern check already returned when the response was null, so this guard
            // cannot fire here.
            ArgumentNullException.ThrowIfNull(detailsBackupMessage.MetadataResponse);

            return new StageBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, true,
                detailsBackupMessage.MetadataResponse.ProtectedObjectGuid,
                detailsBackupMessage.MetadataResponse.ProtectedObjectVersionGuid,
                stageProvider.GetStageFilename(detailsBackupMessage.MetadataResponse.ProtectedObjectGuid,
                    detailsBackupMessage.MetadataResponse.ProtectedObjectVersionGuid),
                detailsBackupMessage.AttachmentsInformation,
                emailBytes.Length, detailsBackupMessage.TeamsEmail, detailsBackupMessage.TeamsChatMessage,
                detailsBackupMessage.AttachmentsInformation.Select(at => at.Name).ToList());
        }
        catch (InvalidFileSizeException)
        {
            // Logs a size mismatch reported by the stage provider. This path returns a failed
            // result but does not record the error in ErrorHandler, unlike the general catch.
            featureHelper.Logger.Error(
                "Files size don't match. File details: Name={UniqueId}.eml, TempGuid={TempGuid}, Id={DataMessageId}",
                detailsBackupMessage.EmailMessage.Id?.UniqueId ?? string.Empty,
                detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid,
                detailsBackupMessage.EmailMessage.Id?.UniqueId ?? string.Empty);

            return new StageBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, false,
                detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid,
                detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid, null,
                detailsBackupMessage.AttachmentsInformation, 0, detailsBackupMessage.TeamsEmail,
                detailsBackupMessage.TeamsChatMessage,
                detailsBackupMessage.AttachmentsInformation.Select(at => at.Name).ToList());
        }
        catch (Exception e)
        {
            // Exceptions that should stop the whole task are rethrown rather than turned into a
            // failed message.
            if (e.ShouldInterruptTask())
            {
                throw;
            }

            featureHelper.Logger.Error(e, "{FeatureName} --- {MethodName} has thrown an exception",
                "ArchiveMailboxBackup", nameof(SaveFilesToFileSystemAsync));

            // The error is recorded under the message's unique id, or under an empty string when
            // the id is missing.
            featureHelper.ErrorHandler.SetError(detailsBackupMessage.EmailMessage.Id?.UniqueId ?? string.Empty, e);

            return new StageBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, false,
                detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid,
                detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid, null,
                detailsBackupMessage.AttachmentsInformation, 0, detailsBackupMessage.TeamsEmail,
                detailsBackupMessage.TeamsChatMessage,
                detailsBackupMessage.AttachmentsInformation.Select(at => at.Name).ToList());
        }
    }

    /// <summary>
    /// Returns one DetailsBackupMessage per duplicate plus one per metadata response received. When
    /// anything fails, it instead returns one failed entry per input message.
    /// </summary>
    private async Task<List<DetailsBackupMessage>> SendMetadataFiles(
        IReadOnlyCollection<DetailsBackupMessage>
            detailsBackupMessageList, ProtectedObjectDetails container, FeatureHelper featureHelper,
        CancellationToken token)
    {
        try
        {
            // Grouping by unique id removes repeats within the batch; a message with no id throws,
            // which the catch below turns into a failed batch.
            var dup = detailsBackupMessageList
                .GroupBy(g => g.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing id"))
                .Select(s =>
                {
                    // Sorts newest LastModifiedTime first; with copies modified at 10:00, 10:05
                    // and 10:02, the 10:05 copy is kept and the other two are duplicates. A single
                    // message leaves an empty duplicate range.
                    var arr = s.OrderByDescending(o => o.EmailMessage.LastModifiedTime).ToArray();
                    return new { Item = arr[0], Duplicates = arr[1..] };
                }).ToList();

            // Duplicates get an invalid response and null attachments, so
            // SaveFilesToFileSystemAsync later skips them without staging.
            var result = dup.SelectMany(s => s.Duplicates).Select(s =>
            {
                featureHelper.Logger.Warning("Skip send metadata for duplicate {Id}", s.EmailMessage.Id);
                return new DetailsBackupMessage(s.EmailMessage, s.Action, null, s.Guid,
                    new FileMetadataResponse
                    {
                        IsValid = false,
                        ExternalSourceId = string.Empty,
                        ProtectedObjectGuid = string.Empty,
                        ProtectedObjectVersionGuid = string.Empty
                    }, s.MessageCalendarMethod, null, s.TeamsEmail, null, s.TeamsChatMessage);
            }).ToList();

            var uniqueMessages = dup.Select(s => s.Item).ToList();

            // The ids are already unique after grouping, so building this dictionary cannot hit a
            // repeated key; it is used to match responses back to their messages.
            var tmp = uniqueMessages.ToDictionary(g =>
            {
                ArgumentNullException.ThrowIfNull(g.EmailMessage.Id);
                return g.EmailMessage.Id.UniqueId;
            });

            // One request is built per kept message. The file name is the unique id plus ".eml",
            // and the time is LastModifiedTime converted to UTC Unix milliseconds.
            var metaList = tmp.Values.Select(file => new FileMetadataRequest(
                    file.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing id"),
                    file.EmailMessage.Id?.UniqueId + ".eml",
                    container.Guid,
                    ProtectedObjectType.TeamsChatMessage,
                    string.Empty,
                    new DateTimeOffset(file.EmailMessage.LastModifiedTime.ToUniversalTime()).ToUnixTimeMilliseconds(),
                    null,
                    CreateMetadata(file.EmailMessage, file.AttachmentsInformation,
                        file.TeamsEmail ?? throw new InvalidOperationException("Missing TeamsEmail"),
                        file.MessageCalendarMethod),
                    null,
                    CloudVersion.NodeStorage))
                .ToList();

            // Responses are streamed and appended after the duplicates in the order they arrive. A
            // message for which no response arrives is left out of the result.
            await foreach (var metadata in _restService.SendMetadataFilesAsync(metaList, token))
            {
                // ReSharper disable once CanSimplifyDictionaryLookupWithTryGetValue
                // exception should be thrown if message not found
                var file = tmp[metadata.ExternalSourceId];
                result.Add(new DetailsBackupMessage(file.EmailMessage, file.Action, file.AttachmentsInformation,
                    file.Guid, metadata, file.MessageCalendarMethod, null, file.TeamsEmail, null,
                    file.TeamsChatMessage));
            }

            return result;
        }
        catch (Exception ex) when (!ex.ShouldInterruptTask())
        {
            // For a NullReferenceException the whole input list is logged as a structured object;
            // for any other exception only the message is logged.
            switch (ex)
            {
                case NullReferenceException:
                    featureHelper.Logger.ErrorWithSource(ex,
                        "has thrown an exception for object: {@fileMetadata}", nameof(TeamsChannelMessageBackupFeature),
                        nameof(SendMetadataFiles), detailsBackupMessageList);
                    break;
                default:
                    featureHelper.Logger.ErrorWithSource(ex,
                        "has thrown an exception", nameof(TeamsChannelMessageBackupFeature),
                        nameof(SendMetadataFiles));
                    break;
            }

            // Every input message, including those that were duplicates, is marked with a
            // CannotCreateMetadataException and given an invalid response, so none of them is
            // staged.
            return detailsBackupMessageList.Select(s =>
            {
                featureHelper.ErrorHandler.SetError(
                    s.EmailMessage.Id?.UniqueId ??
                    throw new InvalidOperationException("Missing id"),
                    new CannotCreateMetadataException(ex));
                return new DetailsBackupMessage(s.EmailMessage, s.Action, null, s.Guid,
                    new FileMetadataResponse
                    {
                        IsValid = false,
                        ExternalSourceId = string.Empty,
                        ProtectedObjectGuid = string.Empty,
                        ProtectedObjectVersionGuid = string.Empty
                    }, s.MessageCalendarMethod, null, s.TeamsEmail, null, s.TeamsChatMessage);
            }).ToList();
        }
    }

    /// <summary>
    /// Builds the metadata sent for one chat message. Missing recipient lists become empty lists, a
    /// null calendar method becomes an empty string, and each attachment contributes its name and
    /// its size cast to int.
    /// </summary>
    private static EmailMetadata CreateMetadata(EmailMessage message, IEnumerable<AttachmentInformation> attachments,
        TeamsEmail teamsEmail, string? messageCalendarMethod) =>
        new()
        {
            Date = new DateTimeOffset(message.DateTimeSent).ToUnixTimeMilliseconds(),
            ReceiveSentDateTime = new DateTimeOffset(message.DateTimeReceived.ToUniversalTime()).ToUnixTimeMilliseconds(),
            From = message.From?.Address,
            To = message.ToRecipients ?? new List<string>(),
            Cc = message.CcRecipients ?? new List<string>(),
            Bcc = message.BccRecipients ?? new List<string>(),
            Subject = message.Subject,
            Body = message.Body,
            Teams = new EmailMetadata.EmailTeam
            {
                IdChannel = teamsEmail.ChannelId, IdMessage = teamsEmail.MessageId, IdTeam = teamsEmail.TeamId,
                IdParentMessage = teamsEmail.ParentMessageId, ChannelType = teamsEmail.ChannelType,
                Initials = teamsEmail.Initials,
                DisplayName = teamsEmail.DisplayName, ExternalApi = teamsEmail.ExternalApi
            },
            Calendar = new EmailMetadata.EmailCalendar { Method = messageCalendarMethod ?? string.Empty },
            Attachments = attachments.Select(s => new EmailMetadata.EmailAttachment
            {
                Name = s.Name, Size = (int)s.Size
            }).ToList()
        };
}

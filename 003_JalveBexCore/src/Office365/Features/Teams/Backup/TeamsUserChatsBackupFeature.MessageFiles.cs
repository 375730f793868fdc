/*
 * Supplies the per-message stages that back up Teams chat messages as files: registering metadata,
 * writing the message bytes to staging, and recording the outcome. SendMetadataFiles collapses
 * repeated message ids to the newest copy, sends one metadata request per remaining message, and
 * pairs each response back to its message. SaveFilesToFileSystemAsync writes the message bytes
 * through the stage provider only when that metadata response is valid. FinishFlow then reports
 * progress and clears the error on success, or logs failure. Each stage catches its own errors and
 * turns them into failed messages, except exceptions for which ShouldInterruptTask is true.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Akka;
using Akka.Actor;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Serilog;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using MimeKit;
using User = Microsoft.Graph.User;

namespace JalveBex.Core.Office365.Features.Teams.Backup;

#pragma warning disable CS1591
public partial class TeamsUserChatsBackupFeature : BackupFeatureBase, IBackupTask
{
    /// <summary>
    /// Returns true when there is no exception, or when the exception is an AggregateException
    /// whose inner exceptions are all PreviewAttachmentNotFoundException.
    /// </summary>
    private static bool ShouldProcess(Exception? messageException)
    {
        if (messageException == null)
        {
            return true;
        }

        // Example: an AggregateException holding two PreviewAttachmentNotFoundException instances
        // gives true, but one other inner exception makes it false. A non-aggregate exception
        // falls to the second branch, where the cast yields null, so the result is false.
        return messageException is AggregateException { InnerExceptions.Count: > 0 } el
            ? el.InnerExceptions.All(exception => exception is PreviewAttachmentNotFoundException)
            : (messageException as AggregateException)?.InnerException is PreviewAttachmentNotFoundException e1;
    }

    /// <summary>
    /// Returns each result unchanged and only adds side effects. The progress counter goes through
    /// the _featureHelper field, while logging and error clearing use the featureHelper argument.
    /// </summary>
    private Flow<ResultBackupMessage, ResultBackupMessage, NotUsed> FinishFlow(IUserCloudTask cloudTask, FeatureHelper featureHelper)
    {
        return
            Flow.FromFunction((ResultBackupMessage current) =>
            {
                if (current.BackedUp)
                {
                    _featureHelper.SetProgress(cloudTask, diagnosticsCounter: new Counter(1));
                    featureHelper.Logger.Debug("{FileType} '{EmailId}', action '{Action}', status 'completed'",
                        ProtectedObjectType.File, current.EmailMessage.Id?.UniqueId, current.Action);
                    // The error recorded for this id is cleared only on success. A message without
                    // an id throws here, inside the stream stage.
                    featureHelper.ErrorHandler.ClearError(current.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing id"));
                }
                else
                {
                    // Nothing is cleared on failure, so any error set earlier for this id stays
                    // recorded.
                    featureHelper.Logger.Error("{FileType} '{EmailId}', action '{Action}', status 'failed'",
                        ProtectedObjectType.File, current.EmailMessage.Id?.UniqueId, current.Action);
                }

                return current;
            });
    }

    /// <summary>
    /// Joins the first letter of the given name and the surname. A null part adds nothing, so a
    /// user with only a given name gets a single letter.
    /// </summary>
    [SuppressMessage("ReSharper", "ReplaceSubstringWithRangeIndexer")]
    [SuppressMessage("Major Code Smell", "S1067:Expressions should not be too complex", Justification = "<Pending>")]
    private static string GetInitials(User sender) => $"{sender.GivenName?.Substring(0, 1)}{sender.Surname?.Substring(0, 1)}";

    /// <summary>
    /// Builds chat metadata from the chat topic. When the topic is null, the display name is built
    /// from the member list instead.
    /// </summary>
    private static TeamsChatMetadata CreateMetadata(Chat chat)
    {
        var displayName = chat.Topic;
        // Converted once and shared by both return paths, so both report the same member list.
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

        var i = 0;
        var sb = new StringBuilder();
        // Example: two members, the first Aad with display name "X" and the second of another
        // type, give "X, Remote user". The separator is added only while the index is below the
        // last position.
        foreach (var member in chat.Members)
        {
            var m = member.ToTeamsChatMember();
            // Only Aad members contribute their own display name. Every other member type is shown
            // as the same fixed text.
            sb.Append(m.MemberType == TeamsChatMetadata.MemberTypes.Aad ? member.DisplayName : "Remote user");
            if (i < chat.Members.Count - 1)
            {
                sb.Append(", ");
            }

            i += 1;
        }

        displayName = sb.ToString();

        return new TeamsChatMetadata
        {
            Id = chat.Id,
            Type = chat.ChatType,
            DisplayName = displayName,
            Members = members
        };
    }

    /// <summary>
    /// Writes one message's bytes to staging and returns a StageBackupMessage. It reports success
    /// with a stage file name and byte count, or failure with a null file name and size 0.
    /// </summary>
    [SuppressMessage("Style", "CA1826:Do not use Enumerable methods on indexable collections. Instead use the collection directly", Justification = "<Pending>")]
    private async Task<StageBackupMessage> SaveFilesToFileSystemAsync(DetailsBackupMessage detailsBackupMessage,
        ICloudTask cloudTask,
        Action<TimeSpan> onThrottling,
        FeatureHelper featureHelper,
        IEWSProvider ewsProvider,
        IStageProvider stageProvider,
        CancellationToken cancellationToken,
        bool teamsApiSupported = true)
    {
        try
        {
            var metadataResponse = detailsBackupMessage.MetadataResponse;

            // A missing or invalid metadata response skips staging entirely. Duplicates and failed
            // metadata calls from SendMetadataFiles arrive here in this form, and no error is set
            // on this path.
            if (metadataResponse is not { IsValid: true })
            {
                featureHelper.Logger.Verbose("Save to filesystem is failed for {UniqueId}", detailsBackupMessage.EmailMessage.Id?.UniqueId);

                return new StageBackupMessage(detailsBackupMessage.EmailMessage,
                    detailsBackupMessage.Action,
                    false, detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid,
                    detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid,
                    null,
                    detailsBackupMessage.AttachmentsInformation,
                    0,
                    teamsEmail: detailsBackupMessage.TeamsEmail,
                    teamsChatMessage: detailsBackupMessage.TeamsChatMessage,
                    attachmentNames: detailsBackupMessage.AttachmentsInformation.Select(at => at.Name).ToList());
            }

            featureHelper.Logger.Verbose("Start save to filesystem for {UniqueId}", detailsBackupMessage.EmailMessage.Id?.UniqueId);

            // Waits on the cloud service before writing. It uses the cloud task's token, not the
            // cancellationToken argument.
            await _cloudService.WaitForStagingAsync(
                nameof(TeamsUserChatsBackupFeature),
                nameof(SaveFilesToFileSystemAsync),
                _featureHelper.Configuration.RetryTime,
                cloudTask.CancellationSource.Token);

            // With the Teams API, the body string is encoded as UTF-16 (Encoding.Unicode), two
            // bytes per character, so "Hi" becomes 4 bytes. Otherwise the message bytes are
            // fetched through EWS, with onThrottling passed along.
            var emailBytes = teamsApiSupported
                ? Encoding.Unicode.GetBytes(detailsBackupMessage.TeamsEmail?.Body ?? throw new InvalidOperationException("Missing body"))
                : await ewsProvider.GetMessageValueAsync(detailsBackupMessage.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing id"), onThrottling, cancellationToken);
            // Empty content uses Stream.Null, whose Length is 0, so progress and size both stay 0.
            await using var stream = emailBytes.Length == 0 ? Stream.Null : new MemoryStream(emailBytes);

            await stageProvider.SaveAsync(stream, detailsBackupMessage.MetadataResponse, cloudTask.CancellationSource.Token);
            featureHelper.Logger.Verbose("Finish save to filesystem for {UniqueId}",
                detailsBackupMessage.EmailMessage.Id?.UniqueId ?? string.Empty);
            // Progress advances by the number of bytes written for this message.
            featureHelper.SetProgress(cloudTask, stream.Length);


            // Validity was already checked above; this guards the non-null dereferences that
            // follow.
            ArgumentNullException.ThrowIfNull(detailsBackupMessage.MetadataResponse);

            // The stage file name comes from the stage provider for the object and version guids,
            // so later stages can find the written file.
            return new StageBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, true,
                detailsBackupMessage.MetadataResponse.ProtectedObjectGuid,
                detailsBackupMessage.MetadataResponse.ProtectedObjectVersionGuid,
                stageProvider.GetStageFilename(detailsBackupMessage.MetadataResponse.ProtectedObjectGuid,
                    detailsBackupMessage.MetadataResponse.ProtectedObjectVersionGuid), detailsBackupMessage.AttachmentsInformation, emailBytes.Length,
                teamsEmail: detailsBackupMessage.TeamsEmail,
                teamsChatMessage: detailsBackupMessage.TeamsChatMessage,
                attachmentNames: detailsBackupMessage.AttachmentsInformation.Select(at => at.Name).ToList());
        }
        catch (InvalidFileSizeException)
        {
            // A size mismatch is only logged and returned as a failure. Unlike the general catch
            // below, it does not record an error in ErrorHandler.
            featureHelper.Logger.Error(
                "Files size don't match. File details: Name={UniqueId}.eml, TempGuid={TempGuid}, Id={DataMessageId}",
                detailsBackupMessage.EmailMessage.Id?.UniqueId ?? string.Empty,
                detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid,
                detailsBackupMessage.EmailMessage.Id?.UniqueId ?? string.Empty);

            return new StageBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, false,
                detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid,
                detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid, null,
                detailsBackupMessage.AttachmentsInformation, 0,
                teamsEmail: detailsBackupMessage.TeamsEmail,
                teamsChatMessage: detailsBackupMessage.TeamsChatMessage,
                attachmentNames: detailsBackupMessage.AttachmentsInformation.Select(at => at.Name).ToList());
        }
        catch (Exception ex) when (!ex.ShouldInterruptTask())
        {
            // Recorded against the message id, or an empty string when the id is missing, and
            // returned as a failure so the stream keeps going.
            featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception", nameof(TeamsUserChatsBackupFeature),
                nameof(SaveFilesToFileSystemAsync));
            featureHelper.ErrorHandler.SetError(detailsBackupMessage.EmailMessage.Id?.UniqueId ?? string.Empty, ex);

            return new StageBackupMessage(detailsBackupMessage.EmailMessage, detailsBackupMessage.Action, false,
                detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid,
                detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid, null,
                detailsBackupMessage.AttachmentsInformation, 0L,
                teamsEmail: detailsBackupMessage.TeamsEmail,
                teamsChatMessage: detailsBackupMessage.TeamsChatMessage,
                attachmentNames: detailsBackupMessage.AttachmentsInformation.Select(at => at.Name).ToList());
        }
    }

    /// <summary>
    /// Sends metadata for a batch of messages. It returns one DetailsBackupMessage per duplicate
    /// plus one per metadata response received.
    /// </summary>
    private async Task<List<DetailsBackupMessage>> SendMetadataFiles(
        IReadOnlyCollection<DetailsBackupMessage> detailsBackupMessageList,
        Selridor.DTO.ProtectedObjectDetails container,
        FeatureHelper featureHelper,
        CancellationToken token)
    {
        try
        {
            // A message without an id throws inside the try block, which sends the whole batch to
            // the catch path.
            var list = detailsBackupMessageList.GroupBy(g => g.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing id"))
                .Select(s =>
                {
                    // Newest LastModifiedTime first. Example: three copies of one id give one
                    // target, the newest, and two duplicates.
                    var groups = s.OrderByDescending(o => o.EmailMessage.LastModifiedTime).ToArray();

                    return (Target: groups[0], Duplicates: groups[1..]);
                }).ToList();

            // Duplicates get an invalid response and null attachments, so
            // SaveFilesToFileSystemAsync skips them.
            var processed = list.SelectMany(s => s.Duplicates).Select(s =>
            {
                featureHelper.Logger.Warning("Skip send metadata for duplicate {Id}", s.EmailMessage.Id);

                return new DetailsBackupMessage(s.EmailMessage, s.Action, null, s.Guid, new Selridor.DTO.Response.FileMetadataResponse
                {
                    IsValid = false,
                    ExternalSourceId = string.Empty,
                    ProtectedObjectGuid = string.Empty,
                    ProtectedObjectVersionGuid = string.Empty
                }, s.MessageCalendarMethod, teamsEmail: s.TeamsEmail, teamsChatMessage: s.TeamsChatMessage);
            }).ToList();

            var target = list.Select(s => s.Target).ToList();
            // Grouping already made the ids unique, so ToDictionary cannot hit a repeated key
            // here.
            var dictionary = target.ToDictionary(g =>
            {
                ArgumentNullException.ThrowIfNull(g.EmailMessage.Id);
                return g.EmailMessage.Id.UniqueId;
            });


            // One request per target, named "<id>.eml", with LastModifiedTime converted to UTC
            // Unix milliseconds. A target without TeamsEmail throws, which fails the whole batch.
            List<Selridor.DTO.Request.FileMetadataRequest> request = dictionary.Values
                .Select(file => new Selridor.DTO.Request.FileMetadataRequest(
                    file.EmailMessage.Id?.UniqueId ??
                    throw new InvalidOperationException("Missing id"),
                    $"{file.EmailMessage.Id?.UniqueId}.eml",
                    container.Guid, ProtectedObjectType.File, string.Empty, new DateTimeOffset(file.EmailMessage.LastModifiedTime.ToUniversalTime()).ToUnixTimeMilliseconds(),
                    metadata: CreateMetadata(file.EmailMessage,
                        file.AttachmentsInformation,
                        file.TeamsEmail ?? throw new InvalidOperationException("Missing TeamsEmail"),
                        file.MessageCalendarMethod)
                )).ToList();

            // Responses are matched back by ExternalSourceId. An id not in the dictionary throws
            // KeyNotFoundException into the catch, and a target with no response is not added to
            // the result.
            await foreach (var fileMetadata in _restService.SendMetadataFilesAsync(request, token))
            {
                var details = dictionary[fileMetadata.ExternalSourceId];

                processed.Add(new DetailsBackupMessage(details.EmailMessage, details.Action, details.AttachmentsInformation,
                    details.Guid, fileMetadata, details.MessageCalendarMethod, teamsEmail: details.TeamsEmail, teamsChatMessage: details.TeamsChatMessage));
            }

            return processed;
        }
        catch (Exception ex) when (!ex.ShouldInterruptTask())
        {
            // For a NullReferenceException the whole input list is logged, so the offending object
            // can be located.
            switch (ex)
            {
                case NullReferenceException:
                    featureHelper.Logger.ErrorWithSource(ex, "has thrown an exception for object: {@fileMetadata}", nameof(TeamsUserChatsBackupFeature),
                        nameof(SendMetadataFiles), detailsBackupMessageList);
                    break;
                default:
                    featureHelper.Logger.ErrorWithSource(ex, "has thrown an exception", nameof(TeamsUserChatsBackupFeature),
                        nameof(SendMetadataFiles));
                    break;
            }

            // On any caught failure, every input message, duplicates included, gets
            // CannotCreateMetadataException recorded and an invalid response. This discards pairs
            // already built in the try block.
            return detailsBackupMessageList.Select(s =>
            {
                featureHelper.ErrorHandler.SetError(s.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing id"),
                    new CannotCreateMetadataException(ex));

                return new DetailsBackupMessage(s.EmailMessage, s.Action, null, s.Guid, new Selridor.DTO.Response.FileMetadataResponse
                {
                    IsValid = false,
                    ExternalSourceId = string.Empty,
                    ProtectedObjectGuid = string.Empty,
                    ProtectedObjectVersionGuid = string.Empty
                }, s.MessageCalendarMethod, teamsEmail: s.TeamsEmail, teamsChatMessage: s.TeamsChatMessage);
            }).ToList();
        }
    }

    /// <summary>
    /// Maps a message and its Teams details to the email metadata payload. Null recipient lists
    /// become empty lists and a null calendar method becomes an empty string. Each attachment size
    /// is cast to int.
    /// </summary>
    private static DTO.SelridorRest.EmailMetadata CreateMetadata(DTO.EWS.EmailMessage message,
        IEnumerable<AttachmentInformation> attachments,
        DTO.Teams.TeamsEmail teamsEmail,
        string? messageCalendarMethod)
    {
        return new DTO.SelridorRest.EmailMetadata
        {
            Date = new DateTimeOffset(message.DateTimeSent).ToUnixTimeMilliseconds(),
            ReceiveSentDateTime = new DateTimeOffset(message.DateTimeReceived.ToUniversalTime()).ToUnixTimeMilliseconds(),
            From = message.From?.Address,
            To = message.ToRecipients ?? new List<string>(),
            Cc = message.CcRecipients ?? new List<string>(),
            Bcc = message.BccRecipients ?? new List<string>(),
            Subject = message.Subject,
            Body = message.Body,
            Attachments = attachments
                .Select(s =>
                    new DTO.SelridorRest.EmailMetadata.EmailAttachment
                    {
                        Name = s.Name,
                        Size = (int)s.Size
                    }).ToList(),
            Teams = new DTO.SelridorRest.EmailMetadata.EmailTeam
            {
                IdChannel = teamsEmail.ChannelId,
                IdMessage = teamsEmail.MessageId,
                IdTeam = teamsEmail.TeamId,
                IdParentMessage = teamsEmail.ParentMessageId,
                ChannelType = teamsEmail.ChannelType,
                Initials = teamsEmail.Initials,
                DisplayName = teamsEmail.DisplayName,
                ExternalApi = teamsEmail.ExternalApi
            },
            Calendar = new DTO.SelridorRest.EmailMetadata.EmailCalendar
            {
                Method = messageCalendarMethod ?? string.Empty
            }
        };
    }
}

/*
 * Turns a Teams container's stored message items into one HTML string, and builds the notice text
 * shown for deleted or outside messages. GetMessagesContainerAsync finds the child container that
 * holds a channel's or chat's messages. GetMessagesContentAsync streams that container's items,
 * reads each item's email metadata, and keeps only Teams messages that belong to the given
 * channel. It fills a TeamsMessage for each, with sender and initials taken from the MIME message
 * when the metadata has none, and then renders the list. StreamToMimeMessageAsync and
 * StringToMimeMessage wrap a raw stored body as an HTML MimeMessage and swap the exact empty page
 * for a deleted notice.
 */
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest;
using static JalveBex.Core.Office365.DTO.SelridorRest.EmailMetadata;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.Teams.Restore;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Tasks;
using MimeKit;
using Serilog;
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Teams;

public static class TeamsMessagesFeatureHelper
{
    /// <summary>
    /// A body equal to this exact string is treated as a deleted message by StringToMimeMessage.
    /// </summary>
    public const string EmptyMessage = "<html><head></head><body></body></html>";
    /// <summary>
    /// Uses a 12-hour clock with an AM/PM marker and a literal UTC suffix, so one millisecond past
    /// the epoch prints as 1970-01-01 12:00 AM UTC.
    /// </summary>
    public const string DateTimeFormat = "yyyy-MM-dd hh:mm tt 'UTC'";

    public static async Task<ProtectedObjectDetails> GetMessagesContainerAsync(
        FeatureHelper featureHelper, ProtectedObjectDetails container,
        ProtectedObjectType protectedObjectType, CancellationToken token)
    {
        var parent = Path.Combine(
            container.Path ?? throw new InvalidOperationException("Missing path"),
            container.Name).Replace('\\', '/');
        // TeamsChannel maps to TeamsChannelMessages, and every other type is searched as OneDrive.
        protectedObjectType = protectedObjectType == ProtectedObjectType.TeamsChannel ? ProtectedObjectType.TeamsChannelMessages : ProtectedObjectType.OneDrive;

        // The search runs under the container's parent, so the match must point back to this
        // container's Guid; more than one match makes SingleOrDefaultAsync throw, and no match
        // throws here.
        return await featureHelper.GetChildrenContainersAsync(container.ParentGuid, protectedObjectType, false, parent,
                   cancellationToken: token).SingleOrDefaultAsync(
                   details => details?.ParentGuid == container.Guid, token) ??
               throw new InvalidOperationException("Can't get children containers");
    }

    public static async Task<string> GetMessagesContentAsync(ICloudTask cloudTask, FeatureHelper featureHelper,
        ProtectedObjectDetails container,
        ProtectedObjectDetails? messagesContainer,
        IStageProvider stageProvider, ProtectedObjectType protectedObjectType,
        CancellationToken token, bool teamsProtectedApiSupported = false)
    {
        try
        {
            // With no separate messages container, the items are read straight from the given
            // container.
            var targetContainer = messagesContainer ?? container;
            var parent = Path.Combine(
                targetContainer.Path ?? throw new InvalidOperationException("Missing path"),
                targetContainer.Name).Replace('\\', '/');

            var messages = await Source
                .From(featureHelper.GetChildrenItemsAsync(targetContainer.Guid, protectedObjectType,
                    null, parent, cancellationToken: token).ToEnumerable())
                .Select(current =>
                {
                    // Progress is counted for every item read, before any item is filtered out.
                    featureHelper.SetProgress(cloudTask, null, 1);

                    return current;
                })
                .SelectAsync( 1, async current =>
                {
                    // The staged content is opened only to read its length, and it is disposed at
                    // once.
                    using var stream = await stageProvider.GetReadStreamAsync(
                        new GuidStreamParameters(current.Guid, current.LastVersion.Guid), token);

                    // With a parallelism of 1, items are processed one at a time and keep their
                    // source order.
                    return (current, length: stream.Length, teamsProtectedApiSupported);
                })
                .Where(current => current.length > 0)
                .Select(current =>
                {
                    return (current.current, current.current.EmailMetadata);
                })
                        .SelectAsync(1,async current =>
                        {
                            // Missing metadata yields a null message, and the filter below drops
                            // that item with an error log.
                            var message = current.EmailMetadata == null
                                ? null
                                : await current.EmailMetadata.MessageToMimeMessageAsync(token);
                            return (current.current, message, current.EmailMetadata);
                        })
                .Where(
                    current =>
                    {
                        if (current.EmailMetadata == null)
                        {
                            featureHelper.Logger.Error(
                                "'{FileType}' '{ExternalSourceId}', action '{Action}', status '{Status}' ",
                                protectedObjectType, current.current.ExternalSourceId, Office365ChangeType.Unknown,
                                "email_not_found");
                            return false;
                        }

                        var emailTeams = current.EmailMetadata.Teams;

                        if (emailTeams == null)
                        {
                            featureHelper.Logger.Error(
                                "'{FileType}' '{ExternalSourceId}', action '{Action}', status '{Status}' ",
                                protectedObjectType, current.current.ExternalSourceId, Office365ChangeType.Unknown,
                                "teams_not_found");
                            return false;
                        }

                        var idChannel = emailTeams.IdChannel;

                        // Messages of another channel are dropped; a message with no channel id is
                        // kept.
                        if (idChannel != null && !idChannel.Equals(container.ExternalSourceId)) return false;

                        return true;
                    })
                .Select(current =>
                {
                    // The filter above ensures EmailMetadata and its Teams data are not null here.
                    return (current.current, current.EmailMetadata, current.message, current.EmailMetadata.Teams);
                }).SelectAsync(
                    1,
                    async current => (current.message, new TeamsMessage
                    {
                        IdMessage = current.Teams?.IdMessage ??
                                    throw new InvalidOperationException("Missing message id"),
                        IdParentMessage = current.Teams.IdParentMessage,
                        Body = await TeamsFeatureHelper.PrepareMessageBodyAsync(current.message),
                        From = current.Teams?.DisplayName,
                        DateTimeSent = (current.EmailMetadata ?? throw new InvalidOperationException("Missing date")).Date,
                        Initials = current.Teams?.Initials,
                        ChannelType = current.Teams?.ChannelType ??
                                      throw new InvalidOperationException("Missing channel type"),
                        IdChannel = current.Teams.IdChannel,
                    }, current.Teams)
                )
                .Select(current =>
                {
                    // With no stored initials, From and Initials are rebuilt from the first sender
                    // mailbox of the MIME message.
                    if (current.Teams.Initials is null)
                    {
                        var sender = current.Item1.From.Mailboxes.FirstOrDefault();
                        if (sender is not null && !string.IsNullOrEmpty(sender.Name))
                        {
                            current.Item2.From = $"{sender.Name} ({sender.Address})";
                            var fullName = sender.Name.Split(" ", StringSplitOptions.RemoveEmptyEntries);
                            if(fullName.Length == 2)
                            {
                                // Two words give first and last initials, e.g. "Anna Berg" gives
                                // "AB"; empty words from extra spaces are skipped.
                                current.Item2.Initials = $"{fullName[0].Substring(0, 1)}{fullName[1].Substring(0, 1)}";
                            }
                            else
                            {
                                if (fullName.Length > 2)
                                {
                                    // Three or more words take the first letters of the first and
                                    // third words, e.g. "Anna Maria Berg" gives "AB".
                                    current.Item2.Initials = $"{fullName[0].Substring(0, 1)}{fullName[2].Substring(0, 1)}";
                                }
                                else
                                {
                                    // One word gives its uppercased first letter; a name of only
                                    // spaces has no words and falls back to its first raw
                                    // character.
                                    current.Item2.Initials = $"{(fullName.Length == 1 ? fullName[0] : sender.Name).Substring(0, 1).ToUpper()}";
                                }
                            }
                        }
                        else
                        {
                            if (sender is not null)
                            {
                                // With no sender name, the first two characters of the address,
                                // uppercased, become the initials and the address becomes From.
                                current.Item2.Initials = sender.Address.Substring(0, 2).ToUpper();
                                current.Item2.From = sender.Address;
                            }
                        }
                    }

                    return current.Item2;
                })
                .Select(current =>
                {
                    // A success is counted only for messages that pass every filter.
                    featureHelper.SetProgress(cloudTask, null, null, null,
                        new Counter(successfulObjects: 1));
                    return current;
                }).RunWith(Sink.Seq<TeamsMessage>(), featureHelper.ActorMaterializer);
            // The collected messages keep source order and are rendered along with the original
            // container's name, not the messages container's name.
            return await messages.ToHtmlStringAsync(container.Name);
        }
        catch (Exception exception)
        {
            // Interrupting exceptions propagate; all others are logged, and callers get an empty
            // string in place of HTML.
            if (exception.ShouldInterruptTask())
            {
                throw;
            }

            featureHelper.Logger.FatalWithSource(exception, "has thrown an exception", nameof(TeamsMessagesFeatureHelper),
                nameof(GetMessagesContentAsync));
            return string.Empty;
        }
    }

    public static string GenerateDeletedMessagePreviewContent(long unixTimeMs = 0)
    {
        // The preview label goes before the same deleted notice, with its timestamp when one is
        // given.
        return "<i>Not available in preview.</i> " + GenerateDeletedMessageContent(unixTimeMs);
    }

    /// <summary>
    /// The trailing space lets the caller append message text directly after the label.
    /// </summary>
    public static string GenerateMessageOutsideOrganizationPreviewContent() =>
        "<i>Message from outside the organization!</i> ";

    public static string GenerateDeletedMessageContent(long unixTimeMs = 0)
    {
        // Zero or a negative value gives the notice with no timestamp.
        if (unixTimeMs > 0)
        {
            var unixDateTimeOffset = DateTimeOffset.FromUnixTimeMilliseconds(unixTimeMs);
            unixDateTimeOffset = unixDateTimeOffset.ToUniversalTime();
            var formattedDateTime = unixDateTimeOffset.ToString(DateTimeFormat);
            return $"<i>Message has been deleted ({formattedDateTime}).</i>";
        }

        return "<i>Message has been deleted.</i>";
    }

    private static MimeMessage StringToMimeMessage(string body)
    {
        // Only a body equal to EmptyMessage becomes the deleted notice; any other body has its
        // null characters removed and is used as HTML.
        return new MimeMessage
        {
            Body = new TextPart(MimeKit.Text.TextFormat.Html)
            {
                Text = body == EmptyMessage ? GenerateDeletedMessageContent() : body.Replace("\0", string.Empty)
            }
        };
    }

    public static async Task<MimeMessage> StreamToMimeMessageAsync(Stream stream,
        CancellationToken cancellationToken)
    {
        var byteArray = await stream.ToByteArrayAsync(cancellationToken);
        // Teams Migration Service coding..., should be UnicodeEncoding, but not
        var utf8Body = Encoding.UTF8.GetString(byteArray);
        var unicodeBody = Encoding.Unicode.GetString(byteArray);
        // Both decodings are always made; UTF-8 is used when it contains "<html>", otherwise the
        // UTF-16 little-endian text is used.
        return StringToMimeMessage(utf8Body.Contains("<html>") ? utf8Body : unicodeBody);
    }
}

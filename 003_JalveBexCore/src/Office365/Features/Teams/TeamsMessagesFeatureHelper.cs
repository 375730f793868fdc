/*
 * Rebuilds a Teams channel conversation as HTML from backed-up message items.
 * GetMessagesContainerAsync finds the container that holds a channel's messages.
 * GetMessagesContentAsync runs that container's child items through an Akka stream: it loads each
 * staged copy, parses it as MIME, joins it with email metadata, filters it by channel, maps it to
 * a TeamsMessage, and passes the collected list to TeamsChatBuilder. The remaining helpers build
 * placeholder HTML for deleted or external messages and turn raw bytes into an HTML-bodied
 * MimeMessage. Progress is reported through featureHelper at two points per item.
 */
using Akka.Streams.Dsl;
using Autofac;
using JalveBex.Core.Cloud.Connectors;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Cloud.Office365.Connectors;
using JalveBex.Core.Cloud.Office365.Exceptions;
using JalveBex.Core.Enums;
using JalveBex.Core.Exceptions;
using JalveBex.Core.Helpers;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.DTO.Providers;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.DTO.Teams.Content;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Exceptions;
using JalveBex.Core.Office365.Features.Exchange;
using JalveBex.Core.Office365.Features.Exchange.RecoverableItems;
using JalveBex.Core.Office365.Features.Helpers;
using JalveBex.Core.Office365.Features.Teams.Restore;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.SelridorMetadataProviders;
using JalveBex.Core.Office365.Providers.SelridorMetadataProviders.EmailMetadata;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Office365.Services.Tracker;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using MimeKit;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Teams
{
    public static class TeamsMessagesFeatureHelper
    {
        /// <summary>
        /// StringToMimeMessage treats a body equal to exactly this markup as a deleted message and
        /// replaces it with the undated deletion notice.
        /// </summary>
        public const string EmptyMessage = "<html><head></head><body></body></html>";
        /// <summary>
        /// "hh" is a 12-hour clock (01–12), so the "tt" AM/PM marker is what tells morning from
        /// afternoon; the literal UTC suffix labels the zone.
        /// </summary>
        public const string DateTimeFormat = "yyyy-MM-dd hh:mm tt 'UTC'";

        public static async Task<ProtectedObjectDetails> GetMessagesContainerAsync(FeatureHelper featureHelper, ProtectedObjectDetails container, ProtectedObjectType protectedObjectType, CancellationToken token)
        {
            // Joins Path and Name, then turns backslashes into forward slashes so the lookup path
            // always uses "/". A null Path throws instead of searching from the root.
            string path = Path.Combine(container.Path ?? throw new InvalidOperationException("Missing path"), container.Name).Replace('\\', '/');
            // Team containers look for Channel children; any other type looks for ChannelPost
            // children.
            protectedObjectType = protectedObjectType == ProtectedObjectType.Team ? ProtectedObjectType.Channel : ProtectedObjectType.ChannelPost;
            // Lists the parent's children and keeps only the one whose Guid matches this
            // container. SingleOrDefaultAsync throws on more than one match and yields null on
            // none, and the next line turns null into an exception.
            var messagesContainer = await featureHelper.GetChildrenContainersAsync(container.ParentGuid, protectedObjectType, false, path, token: token).Where(details => details?.Guid == container.Guid).SingleOrDefaultAsync(token);

            return messagesContainer ?? throw new InvalidOperationException("Can't get children containers");
        }

        /// <summary>
        /// Each stage runs with parallelism 1, so messages reach Sink.Seq in enumeration order. Any
        /// failure that TaskStateHandler does not class as an interruption is logged and yields an
        /// empty string instead of HTML.
        /// </summary>
        public static async Task<string> GetMessagesContentAsync(ICloudTask cloudTask, FeatureHelper featureHelper, ProtectedObjectDetails container, ProtectedObjectDetails messagesContainer, IStageProvider stageProvider, ProtectedObjectType protectedObjectType, CancellationToken token, bool teamsProtectedApiSupported = false)
        {
            try
            {
                // When no separate messages container is given, the channel container itself is
                // enumerated.
                var parent = messagesContainer ?? container;
                string nextRequestPath = Path.Combine(parent.Path ?? throw new InvalidOperationException("Missing path"), parent.Name).Replace('\\', '/');
                var teamsMessages = await Source.From(featureHelper.GetChildrenItemsAsync(parent.Guid, protectedObjectType, path: nextRequestPath, token: token).ToEnumerable())
               .Select(current =>
               {
                   // This counter ticks for every item read, before any filtering, so it also
                   // counts items that are dropped later.
                   featureHelper.SetProgress(cloudTask, null, 1);
                   return current;
               })
                .SelectAsync(1, async current => new
                {
                    Object = current,
                    Stream = await stageProvider.GetReadStreamAsync(new GuidStreamParameters(current.Guid, current.LastVersion.Guid), token)
                })
               .Where(current =>
               {
                   // Items with empty staged content are dropped. Their stream is disposed here
                   // because no later stage will see it.
                   if (current.Stream.Length > 0)
                   {
                       return true;
                   }

                   current.Stream.Dispose();
                   return false;
               })
               .SelectAsync(1, async current =>
               {
                   try
                   {
                       // Parse and metadata failures are wrapped and fault the stream. The finally
                       // block disposes the stream on both success and failure.
                       var mimeMessage = await StreamToMimeMessageAsync(current.Stream, token);
                       EmailMetadata? emailMetadata = await featureHelper.SelridorFileMetadataProvider.GetAsync(current.Object.Guid);

                       return new { current.Object, Message = mimeMessage, EmailMetadata = emailMetadata };
                   }
                   catch (Exception ex)
                   {
                       throw new InvalidOperationException("Couldn't get emails metadata", ex);
                   }
                   finally
                   {
                       current.Stream.Dispose();
                   }
               })
               .Where(current =>
               {
                   // Items without metadata, or without its Teams section, are logged with a
                   // status tag and skipped rather than failing the whole export.
                   if (current.EmailMetadata == null)
                   {
                       featureHelper.Logger.Error(
                           "'{FileType}' '{ExternalSourceId}', action '{Action}', status '{Status}' ",
                           protectedObjectType, current.Object.ExternalSourceId, Office365ChangeType.Unknown, "email_not_found");

                       return false;
                   }

                   EmailMetadata.EmailTeam? emailTeam = current.EmailMetadata.Teams;

                   if (emailTeam == null)
                   {
                       featureHelper.Logger.Error(
                          "'{FileType}' '{ExternalSourceId}', action '{Action}', status '{Status}' ",
                          protectedObjectType, current.Object.ExternalSourceId, Office365ChangeType.Unknown, "teams_not_found");

                       return false;
                   }

                   // A message is kept when it has no channel id or its channel id equals the
                   // container's ExternalSourceId. This is a case-sensitive string comparison, so
                   // ids that differ only in case are dropped.
                   if (emailTeam.IdChannel != null && !emailTeam.IdChannel.Equals(container.ExternalSourceId))
                   {
                       return false;
                   }

                   return true;
               })
               .SelectAsync(1, async current => new
               {
                   current.Message,
                   current.EmailMetadata,
                   EmailTeam = current.EmailMetadata?.Teams,
                   Content = await TeamsFeatureHelper.PrepareMessageBodyAsync(current.Message, cancellationToken: token)
               })
               .Select(current => new
               {
                   current.Message,
                   TeamsMessage = new TeamsMessage
                   {
                       IdMessage = current.EmailTeam?.IdMessage ?? throw new InvalidOperationException("Missing message id"),
                       IdParentMessage = current.EmailTeam.IdParentMessage,
                       Body = current.Content,
                       From = current.EmailTeam?.DisplayName,
                       DateTimeSent = (current.EmailMetadata ?? throw new InvalidOperationException("Missing date")).Date,
                       Initials = current.EmailTeam?.Initials,
                       ChannelType = current.EmailTeam?.ChannelType,
                       IdChannel = current.EmailTeam?.IdChannel ?? throw new InvalidOperationException("Missing IdChannel"),
                   },
                   TeamsMetaData = current.EmailTeam
               })
               .Select(current =>
               {
                   // Name and initials are derived from the MIME From header only when the
                   // metadata has no initials; the display name is then replaced as well.
                   if (current.TeamsMetaData.Initials is null)
                   {
                       var sender = current.Message.From.Mailboxes.FirstOrDefault();
                       if (sender != null)
                       {
                           if (!string.IsNullOrEmpty(sender.Name))
                           {
                               current.TeamsMessage.From = $"{sender.Name} ({sender.Address})";

                               // Examples: "Ann Lee" gives "AL"; "Ann Marie Lee" takes the first
                               // and third words, giving "AL"; "ann" gives "A". Only the
                               // single-word case is upper-cased.
                               var nameSplit = sender.Name.Split(" ");

                               if (nameSplit.Length == 2)
                               {
                                   current.TeamsMessage.Initials = $"{nameSplit[0].Substring(0, 1)}{nameSplit[1].Substring(0, 1)}";
                               }
                               else if (nameSplit.Length > 2)
                               {
                                   current.TeamsMessage.Initials = $"{nameSplit[0].Substring(0, 1)}{nameSplit[2].Substring(0, 1)}";
                               }
                               else
                               {
                                   current.TeamsMessage.Initials = sender.Name.Substring(0, 1).ToUpper();
                               }
                           }
                           else
                           {
                               current.TeamsMessage.Initials = sender.Address.Substring(0, 2).ToUpper();
                               current.TeamsMessage.From = sender.Address;
                           }
                       }
                   }

                   return current.TeamsMessage;
               })
               .Select(current =>
               {
                   // This second counter ticks only for messages that passed every filter and were
                   // mapped.
                   featureHelper.SetProgress(cloudTask, null, null, null, new Counter(1, null, null, null, null));
                   return current;
               })
               .RunWith(Sink.Seq<TeamsMessage>(), featureHelper.ActorMaterializer);

                // The ordered messages and the container's name are rendered together into one
                // HTML string.
                return await TeamsChatBuilder.ToHtmlStringAsync(teamsMessages, container.Name);
            }
            catch (Exception exception) when (!TaskStateHandler.ShouldInterruptTask(exception))
            {
                featureHelper.Logger.FatalWithSource(exception, $"has thrown an exception", nameof(TeamsMessagesFeatureHelper), nameof(GetMessagesContentAsync));
                return string.Empty;
            }
        }

        public static string GenerateDeletedMessagePreviewContent(long unixTimeMs = 0)
        {
            // Prefixes the deletion text with a preview note; a zero or omitted timestamp gives
            // the undated variant.
            return $"<i>Not available in preview.</i> {GenerateDeletedMessageContent(unixTimeMs)}";
        }

        public static string GenerateMessageOutsideOrganizationPreviewContent()
        {
            // Fixed italic label with a trailing space so that following text stays separated.
            return $"<i>Message from outside the organization!</i> ";
        }

        public static string GenerateDeletedMessageContent(long unixTimeMs = 0)
        {

            // A zero or negative timestamp yields the undated notice.
            if (unixTimeMs > 0)
            {
                // FromUnixTimeMilliseconds already returns a zero offset, so ToUniversalTime keeps
                // the same instant, which the format then prints as UTC.
                DateTimeOffset offset = DateTimeOffset.FromUnixTimeMilliseconds(unixTimeMs);
                offset = offset.ToUniversalTime();
                string time = offset.ToString(DateTimeFormat);
                return $"<i>Message has been deleted ({time}).</i>";
            }
            else
            {
                return "<i>Message has been deleted.</i>";
            }
        }

        private static MimeMessage StringToMimeMessage(string body)
        {
            MimeMessage message = new()
            {
                Body = new TextPart(MimeKit.Text.TextFormat.Html)
                {
                    Text = body == EmptyMessage ? GenerateDeletedMessageContent() : body.Replace("\0", string.Empty)
                }
            };

            return message;
        }

        public static async Task<MimeMessage> StreamToMimeMessageAsync(Stream stream, CancellationToken cancellationToken)
        {
            // The whole stream is read into memory before decoding.
            byte[] b = await stream.ToByteArrayAsync(cancellationToken);
            string utf8 = Encoding.UTF8.GetString(b);
            // Both decodings are tried. UTF-8 wins only when its text contains the exact lowercase
            // "<html>" tag; otherwise the UTF-16 little-endian reading is used, including for tags
            // with attributes such as "<html lang=...>".
            string unicode = Encoding.Unicode.GetString(b);

            return StringToMimeMessage(utf8.Contains("<html>") ? utf8 : unicode);
        }
    }
}

/*
 * Turns Teams chat and channel messages, and MIME emails, into self-contained HTML previews, and
 * wraps the Microsoft Graph calls that list channels, members and tabs and find team sites. The
 * message paths parse the body with AngleSharp and replace attachment placeholders and hosted or
 * inline images with downscaled JPEG data URIs. They then return the serialized document, and the
 * preview overloads also strip zero-size spans from it. The Graph helpers walk result pages
 * through NextPageRequest. Some of them retry not-found responses after a fixed delay, and others
 * probe an endpoint with a one-item request to decide whether a protected API can be used. Every
 * member is static and there is no mutable shared state; logging and error recording go through
 * the FeatureHelper that is passed in.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Io;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Features.Sharepoint;
using JalveBex.Core.Office365.Features.Teams.Restore;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using MimeKit;
using Microsoft.Graph;
using Microsoft.IdentityModel.Tokens;
using SkiaSharp;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Serilog;
using ILogger = Serilog.ILogger;
using Site = Microsoft.Graph.Site;

namespace JalveBex.Core.Office365.Features.Teams;

public static class TeamsFeatureHelper
{
    #region Private Fields

    /// <summary>
    /// Target width in pixels for every re-encoded image. The height is scaled to keep the aspect
    /// ratio, so a 1000x600 source becomes 200x120.
    /// </summary>
    private const int DefaultImageWidth = 200;
    /// <summary>
    /// Any img whose src contains this name is skipped by the email path and keeps its original
    /// src.
    /// </summary>
    private const string DefaultImageFilename = "dummy.jpg";

    #endregion Private Fields

    #region Public Methods

    /// <summary>
    /// Builds a SharePoint task from a Teams task and seeds its site status as Ready. siteMetadata
    /// wins over site when both are given. When both are null, only a warning is logged and the
    /// status is left as the SharePointCloudTask constructor set it.
    /// </summary>
    public static ISharePointCloudTask CreateSharePointCloudTask(
        this ITeamsCloudTask teamsTask,
        FeatureHelper featureHelper,
        Site? site = null,
        SiteMetadata? siteMetadata = null)
    {
        var task = new SharePointCloudTask(teamsTask);
        switch (siteMetadata)
        {
            case not null:
                task.SiteStatus = new SiteStatusResult
                    { SiteId = siteMetadata.SiteId, WebUrl = siteMetadata.WebUrl, Status = SiteStatus.Ready };
                break;

            case null when site is not null:
                task.SiteStatus = new SiteStatusResult
                {
                    SiteId = site.Id,
                    WebUrl = site.WebUrl,
                    Status = SiteStatus.Ready
                };
                break;

            default:
                featureHelper.Logger.Warning("Site metadata is null");
                break;
        }

        return task;
    }

    /// <summary>
    /// Loads a MIME message from raw bytes and renders its HTML body with inline images resolved
    /// from the message's own parts. No Graph access happens here, and zero-size spans are removed
    /// afterwards.
    /// </summary>
    public static async Task<string> PrepareMessagePreviewAsync(byte[] bytes, CancellationToken token = default)
    {
        var source = await PrepareMessageBodyAsync(await MimeMessage.LoadAsync(new MemoryStream(bytes), token), token);
        return RemoveInvisibleHtmlSpanTagForPreview(source);
    }

    // Removes unnecessary span tags with a whitespace content and fake style.
    private static readonly Regex InvisibleSpanRegex = new Regex(
        @"<span[^>]*style[^>]*font\-size\s?\:\s?0[^<]*>[^<]*</span>",
        RegexOptions.Compiled);

    /// <summary>
    /// Removes each match of InvisibleSpanRegex. The opening span tag must contain style and then
    /// font-size, followed by a colon and a 0 with at most one whitespace on either side of the
    /// colon. The span's content must hold no '&lt;', so spans with nested tags are kept. Example:
    /// &lt;span style="font-size: 0"&gt; &lt;/span&gt; is removed.
    /// </summary>
    private static string RemoveInvisibleHtmlSpanTagForPreview(string source)
    {
        return InvisibleSpanRegex.Replace(source, string.Empty);
    }

    /// <summary>
    /// Preview variant for Graph chat messages. The zero-size spans are stripped before
    /// TeamsChatBuilder.ConvertEmojiXhtmlToHtmlUnicode runs on the result. The AggregateException
    /// from PrepareMessageBodyAsync is passed through unchanged.
    /// </summary>
    public static async Task<(string, AggregateException?)> PrepareMessagePreviewAsync(
        IMSGraphProvider graphProvider,
        ICloudTask cloudTask,
        ChatMessage message,
        FeatureHelper featureHelper,
        bool privateChannel,
        CancellationToken token = default)
    {
        var (source, ex) = await PrepareMessageBodyAsync(graphProvider, cloudTask, message, featureHelper, privateChannel,
            token);
        return (
            TeamsChatBuilder.ConvertEmojiXhtmlToHtmlUnicode(RemoveInvisibleHtmlSpanTagForPreview(source)), ex);
    }

    /// <summary>
    /// Rewrites a Graph message body into standalone HTML in three stages. First the subject is
    /// prepended, then each &lt;attachment&gt; placeholder is replaced, and then every img pointing
    /// at hostedContents gets an embedded image. Attachments missing in Graph (itemNotFound) are
    /// gathered and returned as an AggregateException, or as null when none are missing. Other
    /// Graph errors raised while fetching channel attachments propagate to the caller.
    /// </summary>
    public static async Task<(string modifiedMessageBody, AggregateException? aggregateException)> PrepareMessageBodyAsync(
        IMSGraphProvider graphProvider,
        ICloudTask cloudTask,
        ChatMessage message,
        FeatureHelper featureHelper,
        bool privateChannel,
        CancellationToken token = default)
    {
        // AngleSharp has no network access here; the document is built from a virtual response
        // whose content is the message body, declared as UTF-8 HTML.
        var configuration = Configuration.Default;
        var context = BrowsingContext.New(configuration);
        // A message with ChannelIdentity belongs to a channel; otherwise it is a chat message.
        // This decides where attachment images are fetched from.
        var isChannelMessage = message.ChannelIdentity != null;

        var htmlDocument = await context.OpenAsync(request =>
        {
            var req = request.Header("Content-Type", new System.Net.Http.Headers.MediaTypeHeaderValue("text/html")
            {
                CharSet = Encoding.UTF8.WebName
            }.ToString());
            req.Content(message.Body.Content ?? string.Empty);
        }, token);

        // Only attachments with ContentType "reference" can match a placeholder. SingleOrDefault
        // below throws if two of them share one Id.
        var attachmentsRefs = message.Attachments.Where(x => x.ContentType == "reference").ToList();
        if (!string.IsNullOrWhiteSpace(message.Subject))
        {
            // The subject becomes <p><strong>subject</strong></p>, placed before the body's first
            // child so it appears at the top.
            var p = CreateElement(htmlDocument, "p", "strong", message.Subject);
            htmlDocument.Body?.InsertBefore(p, htmlDocument.Body.FirstChild);
        }

        var tags = htmlDocument.QuerySelectorAll("attachment");
        var exceptionsBuffer = new List<PreviewAttachmentNotFoundException>();
        foreach (var tag in tags)
        {
            var attachment = attachmentsRefs.SingleOrDefault(x => x.Id == tag.Id);
            // A placeholder with no matching reference attachment is left in the document as it
            // is.
            if (attachment is null) continue;
            // The attachment kind is guessed from the file name's extension, not from the Graph
            // content type.
            var mediaType = MimeKit.ContentType.Parse(MimeTypes.GetMimeType(attachment.Name));
            var pTag = htmlDocument.CreateElement(TagNames.P);
            if (mediaType.MediaType == "image")
            {
                try
                {
                    Task<MemoryStream?> task;
                    if (isChannelMessage)
                    {
                        // Channel attachments are looked up by name in the channel's files folder.
                        // Errors from this path are not caught inside GetContentAsync, which is
                        // why the itemNotFound catch below can see them.
                        task = GetContentAsync(graphProvider, message.ChannelIdentity!.TeamId,
                            message.ChannelIdentity.ChannelId, attachment.Name, token);
                    }
                    else
                    {
                        // Chat attachments are read from the sender's OneDrive using the path
                        // taken from ContentUrl. That overload logs and returns null on any
                        // failure, so the img then gets an empty src.
                        task = GetContentAsync(graphProvider, message.From!.User!.Id, attachment.ContentUrl,
                            featureHelper, token);
                    }

                    await using var content = await task;
                    var img = htmlDocument.CreateElement(TagNames.Image);
                    img.SetAttribute(AttributeNames.Id, attachment.Id);
                    img.SetAttribute(AttributeNames.Src, EncodeToBase64(content));
                    img.SetAttribute(AttributeNames.Alt, attachment.Name);
                    pTag.AppendChild(img);
                    // Inserting the serialized <p> before the placeholder and then removing the
                    // placeholder replaces it in place. The new markup is parsed again at that
                    // position.
                    tag.Insert(AdjacentPosition.BeforeBegin, pTag.OuterHtml);
                    tag.Remove();
                }
                catch (ServiceException ex) when (ex.IsMatch("itemNotFound"))
                {
                    // In private channels a missing attachment is silently skipped. Elsewhere it
                    // is recorded for the returned AggregateException, and the placeholder stays
                    // in the document.
                    if (!privateChannel)
                        exceptionsBuffer.Add(
                            new PreviewAttachmentNotFoundException(message.Id, attachment.Id, attachment.Name, ex));
                }
            }
            else
            {
                // Non-image attachments become an anchor showing the file name. No href is set, so
                // it names the file without linking to it.
                var a = htmlDocument.CreateElement(TagNames.A);
                a.SetAttribute(AttributeNames.Id, attachment.Id);
                a.SetAttribute(AttributeNames.Alt, attachment.Name);
                a.SetInnerText(attachment.Name);
                pTag.AppendChild(a);
                tag.Insert(AdjacentPosition.BeforeBegin, pTag.OuterHtml);
                tag.Remove();
            }
        }

        // The list is materialized first, so the loop below can change src attributes safely.
        var hostedImages = htmlDocument.QuerySelectorAll<IHtmlImageElement>(TagNames.Img)
            .Where(tag => tag.Source != null && tag.Source.Contains("hostedContents")).ToList();
        foreach (var imgTag in hostedImages)
        {
            // The hosted content id is the second-to-last URL segment, because the last segment is
            // the "$value" content path. Segment text keeps its trailing '/', which is trimmed.
            var content = await GetHostedContentAsync(graphProvider, message,
                new Uri(imgTag.Source!).Segments[^2].TrimEnd('/'), featureHelper, cloudTask.CancellationSource.Token);
            // If the hosted content could not be downloaded, EncodeToBase64 receives null and the
            // src is set to an empty string.
            imgTag.SetAttribute(AttributeNames.Src, EncodeToBase64(content));
        }
        
        // The whole document, including html, head and body, is serialized and returned, not just
        // the body's inner HTML.
        return (htmlDocument.DocumentElement.OuterHtml, exceptionsBuffer.Count == 0 ?
            null :
            new AggregateException(exceptionsBuffer));
    }

    /// <summary>
    /// Builds a parentTag element containing a single childTag element whose text is textContent.
    /// Because TextContent is used, markup characters in the text are escaped, not parsed.
    /// </summary>
    private static IElement CreateElement(IDocument document, string parentTag, string childTag, string textContent)
    {
        var pTag = document.CreateElement(parentTag);
        var strong = document.CreateElement(childTag);
        strong.TextContent = textContent;
        pTag.AppendChild(strong);

        return pTag;
    }

    /// <summary>
    /// Downloads one hosted content item. It picks one of three Graph paths: the chat message, the
    /// top-level channel message, or a reply under ReplyToId when that is set. Any exception is
    /// logged with the chat or team and channel ids and turned into null, so a single broken image
    /// does not stop the preview.
    /// </summary>
    private static async Task<MemoryStream?> GetHostedContentAsync(
        IMSGraphProvider graphProvider,
        ChatMessage message,
        string hostedContentId,
        FeatureHelper featureHelper,
        CancellationToken token)
    {
        try
        {
            if (message.ChannelIdentity == null)
            {
                // The returned stream is cast to MemoryStream, so EncodeToBase64 can read it with
                // ToArray.
                return (MemoryStream)await graphProvider.GraphClient.Chats[message.ChatId].Messages[message.Id]
                    .HostedContents[hostedContentId].Content.Request()
                    .GetAsync(token);
            }

            return (MemoryStream)(string.IsNullOrEmpty(message.ReplyToId)
                ? await graphProvider.GraphClient.Teams[message.ChannelIdentity.TeamId]
                    .Channels[message.ChannelIdentity.ChannelId].Messages[message.Id]
                    .HostedContents[hostedContentId]
                    .Content.Request()
                    .GetAsync(token)
                : await graphProvider.GraphClient.Teams[message.ChannelIdentity.TeamId]
                    .Channels[message.ChannelIdentity.ChannelId].Messages[message.ReplyToId]
                    .Replies[message.Id].HostedContents[hostedContentId]
                    .Content.Request()
                    .GetAsync(token));
        }
        catch (Exception ex)
        {
            var source = message.ChannelIdentity == null ?
                $" chat: '{message.ChatId}'" :
                $" teams: '{message.ChannelIdentity.TeamId}' and chanel: '{message.ChannelIdentity.ChannelId}'";
            featureHelper.Logger.Warning(
                $"There was a problem with the download hosted content '{hostedContentId}' in {source} by message '{message.Id}'. [{ex.Message}]");
            return null;
        }
    }

    /// <summary>
    /// Email variant of the body preparation. Inline img tags get resized data URIs from the
    /// matching image MIME parts. Links that wrap images are dropped or replaced with plain text
    /// links at the end of the body. Image parts that no img tag referenced are appended at the end
    /// as additional images.
    /// </summary>
    public static async Task<string> PrepareMessageBodyAsync(MimeMessage email, CancellationToken token = default)
    {
        var configuration = Configuration.Default;
        var context = BrowsingContext.New(configuration);
        var htmlDocument = await context.OpenAsync(request =>
            {
                request.Header("Content-Type", new System.Net.Http.Headers.MediaTypeHeaderValue("text/html")
                {
                    CharSet = Encoding.UTF8.WebName
                }.ToString()).Content(email.HtmlBody);
            }, token
        );
        // Cast<MimePart> requires every attachment to be a MimePart, or the enumeration throws
        // InvalidCastException. Only parts whose media type is image are kept.
        var imgMimeParts = email.Attachments.Cast<MimePart>().Where(part => part.ContentType.MediaType == "image")
            .ToList();
        var imgTagIds = new List<string>();

        var images = htmlDocument.Images;
        foreach (var imgTag in images)
        {
            // it's default icon for emails with file preview
            if (imgTag.Source?.Contains(DefaultImageFilename) == true) continue;
            // The itemid attribute takes precedence over the element's id. An img with neither is
            // skipped and keeps its src.
            var imgTagId = imgTag.Attributes.Any(a => a.LocalName == "itemid")
                ? imgTag.Attributes["itemid"]?.Value
                : imgTag.Id;
            if (imgTagId == null) continue;

            // A part matches when its FileName occurs anywhere in the tag id; for example an id of
            // "cid:photo.png@01" matches the part photo.png. SingleOrDefault throws if two parts
            // match the same id.
            var matchedEmlPart = imgMimeParts.SingleOrDefault(part => imgTagId.Contains(part.FileName));
            if (matchedEmlPart is null) continue;
            // Records which ids were used, so the same parts are not appended again as
            // unreferenced attachments further down.
            imgTagIds.Add(imgTagId);
            imgTag.SetAttribute(AttributeNames.Src, await GetMimePartContentAsBase64(matchedEmlPart));
        }

        // Handling links for different attachment types

        // Remove image links, as we support inline attachments, but adding any other kind of attachment as a link
        var linksTag = htmlDocument.QuerySelectorAll<IHtmlAnchorElement>(TagNames.A)
            .Where(aTag => aTag.Children.Any(c => c.LocalName == TagNames.Img));

        foreach (var anchorTag in linksTag)
        {
            // The last path segment of the href decides the link type. For example, a link ending
            // in /photo.jpg maps to an image MIME type and is removed, because the image is
            // already shown inline.
            var lastLinkSegment = new Uri(anchorTag.Href).Segments.LastOrDefault();
            if (lastLinkSegment != null && MimeTypes.GetMimeType(lastLinkSegment).Contains(TagNames.Image))
            {
                anchorTag.Remove();
                continue;
            }

            // For other file types, a text-only anchor with the same href and text is appended at
            // the end of the body, and the original image link is removed.
            var link = htmlDocument.CreateElement<IHtmlAnchorElement>();
            link.SetAttribute(AttributeNames.Href, anchorTag.Href);
            link.TextContent = anchorTag.TextContent;
            htmlDocument.Body?.Append(link);
            anchorTag.Remove();
        }

        // A part counts as unreferenced when no matched tag id contains its FileName.
        var attachmentParts = imgMimeParts.Where(part => !imgTagIds.Any(imgTagId => imgTagId.Contains(part.FileName)))
            .ToList();
        foreach (var mimePart in attachmentParts)
        {
            var imgTag = htmlDocument.CreateElement(TagNames.Img);
            imgTag.SetAttribute(AttributeNames.Src, await GetMimePartContentAsBase64(mimePart));
            htmlDocument.Body?.AppendChild(imgTag);
        }

        return htmlDocument.DocumentElement.OuterHtml;
    }

    /// <summary>
    /// Decodes a MIME part's transfer encoding into memory, resizes the image to DefaultImageWidth
    /// and re-encodes it at quality 90. An undecodable image or a failed encode gives an empty
    /// string. The data URI prefix comes from the part's own content type, not from imageFormat.
    /// </summary>
    private static async Task<string> GetMimePartContentAsBase64(MimePart mimePart,
        SKEncodedImageFormat imageFormat = SKEncodedImageFormat.Jpeg)
    {
        using var ms = new MemoryStream();
        await mimePart.Content.DecodeToAsync(ms);
        using var bitmap = SKBitmap.Decode(new SKMemoryStream(ms.ToArray()));
        if (bitmap == null) return string.Empty;
        // Height is scaled with integer division; for example 800x1200 becomes 200x300.
        var info = new SKImageInfo(DefaultImageWidth, bitmap.Height * DefaultImageWidth / bitmap.Width);
        using var resizedBitmap = bitmap.Resize(info, SKFilterQuality.Medium);
        using var encodedImage = resizedBitmap?.Encode(imageFormat, 90);
        return encodedImage == null
            ? string.Empty
            : $"data:{mimePart.ContentType.MimeType};base64,{Convert.ToBase64String(encodedImage.ToArray(), 0, (int)encodedImage.Size)}";
    }

    // 6208366 - Very large photos from MS Teams might cause an OutOfMemoryException when parsing them for emails
    private static string EncodeToBase64(MemoryStream? stream,
        SKEncodedImageFormat imageFormat = SKEncodedImageFormat.Jpeg)
    {
        // Returns an empty string for a null stream or undecodable bytes, so callers end up with
        // an empty src instead of an exception.
        if (stream == null) return string.Empty;
        using var bitmap = SKBitmap.Decode(new SKMemoryStream(stream.ToArray()));
        if (bitmap == null) return string.Empty;
        var info = new SKImageInfo(DefaultImageWidth, bitmap.Height * DefaultImageWidth / bitmap.Width);
        // This path resizes with High filter quality, while GetMimePartContentAsBase64 uses
        // Medium.
        using var resizedBitmap = bitmap.Resize(info, SKFilterQuality.High);
        using var encodedImage = resizedBitmap?.Encode(imageFormat, 90);
        // The MIME subtype is the enum name, so the default JPEG format gives the prefix
        // data:image/Jpeg;base64.
        return encodedImage == null
            ? string.Empty
            : $"data:image/{imageFormat};base64,{Convert.ToBase64String(encodedImage.ToArray(), 0, (int)encodedImage.Size)}";
    }

    /// <summary>
    /// Fetches a chat attachment from a user's OneDrive root. The path is taken from the part of
    /// contentUrl after /Documents. Both a missing path and any download failure are logged and
    /// return null, instead of throwing.
    /// </summary>
    private static async Task<MemoryStream?> GetContentAsync(
        IMSGraphProvider graphProvider,
        string userId,
        string contentUrl,
        FeatureHelper featureHelper,
        CancellationToken token = default)
    {
        var path = GetItemPath(contentUrl);
        if (string.IsNullOrEmpty(path))
        {
            featureHelper.Logger.Warning("Path is empty. Documents folder not found for {ContentUrl}", contentUrl);
            return null;
        }

        try
        {
            await using var contentStream = await graphProvider.GraphClient.Users[userId]
                .Drive
                .Root
                .ItemWithPath(path)
                .Content
                .Request()
                .GetAsync(token);
            var memoryStream = new MemoryStream();
            await contentStream.CopyToAsync(memoryStream, token);
            // The stream is rewound so the image decoder reads it from the start.
            memoryStream.Seek(0, SeekOrigin.Begin);
            return memoryStream;
        }
        catch
        {
            featureHelper.Logger.Warning("Failed to get content for path '{Path}', '{UserId}'", path, userId);
            return null;
        }
    }

    /// <summary>
    /// Returns the URL's decoded local path after its first "/Documents", keeping the leading
    /// slash. For example, .../personal/u/Documents/General/pic.png gives /General/pic.png. A URL
    /// without /Documents gives null, and a relative URL makes the Uri constructor throw.
    /// </summary>
    internal static string? GetItemPath(string contentUrl)
    {
        var uri = new Uri(contentUrl);
        string? itemPath = null;
        if (uri.LocalPath.Contains("/Documents"))
        {
            var documentsIndex = uri.LocalPath.IndexOf("/Documents",
                                     StringComparison.Ordinal)
                                 + "/Documents".Length;
            itemPath = uri.LocalPath[documentsIndex..];
        }

        return itemPath;
    }

    /// <summary>
    /// Fetches a channel attachment in two Graph calls. The first finds the channel's files folder,
    /// and the second reads fileName relative to that folder in the group drive. No exceptions are
    /// caught here; PrepareMessageBodyAsync handles itemNotFound.
    /// </summary>
    private static async Task<MemoryStream?> GetContentAsync(
        IMSGraphProvider graphProvider,
        string teamId,
        string channelId,
        string fileName,
        CancellationToken token = default)
    {
        var channelFolderDriveItem = await graphProvider.GraphClient.Teams[teamId].Channels[channelId].FilesFolder
            .Request().GetAsync(token);

        await using var contentStream = await graphProvider.GraphClient.Groups[teamId]
            .Drive
            .Items[channelFolderDriveItem.Id]
            .ItemWithPath(fileName)
            .Content
            .Request()
            .GetAsync(token);
        var memoryStream = new MemoryStream();
        await contentStream.CopyToAsync(memoryStream, token);
        memoryStream.Seek(0, SeekOrigin.Begin);
        return memoryStream;
    }

    /// <summary>
    /// Lazily yields the team's supported channels, each with FilesFolder filled where Graph
    /// returns one. A 404 on the first request ends the sequence with a warning, and any other
    /// first-request error ends it with an error log. Errors on later pages propagate to the
    /// consumer.
    /// </summary>
    public static async IAsyncEnumerable<Channel> GetTeamsChannelsAsync(
        IMSGraphProvider graphProvider,
        string idTeam,
        FeatureHelper featureHelper,
        [EnumeratorCancellation] CancellationToken token)
    {
        ITeamAllChannelsCollectionWithReferencesPage teamsChannels;
        try
        {
            teamsChannels = await graphProvider.GraphClient.Teams[idTeam].AllChannels
                .Request()
                .Header("Prefer", "include-unknown-enum-members")
                .GetAsync(token);
        }
        catch (ServiceException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            featureHelper.Logger.Warning("Team does not have any channels");
            yield break;
        }
        catch (Exception ex)
        {
            featureHelper.Logger.Error("Get channels caused an error: {ExMessage}", ex.Message);
            yield break;
        }

        do
        {
            // Don't want to yield here, without 'await'.
            await foreach (var teamsChannel in teamsChannels.CurrentPage.ToAsyncEnumerable()
                               .WithCancellation(token))
            {
                if (!IsSupportedChannelType(teamsChannel, featureHelper))
                {
                    continue;
                }

                // The files folder lookup runs before each channel is yielded, which costs one
                // extra Graph call for each supported channel.
                await GetAndFillFilesFolder(graphProvider, idTeam, teamsChannel, featureHelper, token);

                yield return teamsChannel;
            }

            if (teamsChannels.NextPageRequest == null)
            {
                yield break;
            }

            teamsChannels = await teamsChannels.NextPageRequest.GetAsync(token);
        } while (true);
    }

    /// <summary>
    /// Standard and Private channels are accepted, and Shared channels are skipped with a warning.
    /// For UnknownFutureValue or a missing type, an error is also recorded in the ErrorHandler,
    /// keyed by the channel id or by an empty id. Any other value falls through and returns false
    /// without logging.
    /// </summary>
    private static bool IsSupportedChannelType(Channel channel, FeatureHelper featureHelper)
    {
        switch (channel?.MembershipType)
        {
            // Standard and Private channels are fine
            case ChannelMembershipType.Standard:
            case ChannelMembershipType.Private:
                return true;

            // Support for Shared channels is still in draft - Warn for now
            case ChannelMembershipType.Shared:
                featureHelper.Logger.Warning(
                    "The channel named \"{ChannelName}\" has an unsupported type: {MembershipType} - Will be skipped",
                    channel.DisplayName, channel.MembershipType);
                return false;

            // Should never get into this state!
            case ChannelMembershipType.UnknownFutureValue:
                var ex = new TeamsUnsupportedChannelTypeException();
                featureHelper.Logger.Error(ex,
                    "The channel named \"{ChannelName}\" has wrong type: {MembershipType} - Cannot be backed up",
                    channel.DisplayName, channel.MembershipType);
                featureHelper.ErrorHandler.SetError(channel.Id, ex);
                return false;

            case null:
                featureHelper.Logger.Error("Missing channel type");
                featureHelper.ErrorHandler.SetError(string.Empty, new TeamsUnsupportedChannelTypeException());
                break;
        }

        return false;
    }

    /// <summary>
    /// Replaces the channel's FilesFolder with a reduced DriveItem that holds only the id, drive
    /// id, name and web URL. If no folder is found, the channel is left unchanged.
    /// </summary>
    private static async ValueTask GetAndFillFilesFolder(
        IMSGraphProvider graphProvider,
        string idTeam,
        Channel teamsChannel,
        FeatureHelper featureHelper,
        CancellationToken token)
    {
        var filesFolder = await GetTeamsChannelFilesFolder(
            graphProvider,
            idTeam,
            teamsChannel.Id,
            featureHelper,
            token);

        if (filesFolder != null)
        {
            teamsChannel.FilesFolder = new DriveItem
            {
                Id = filesFolder.Id,
                ParentReference = new ItemReference { DriveId = filesFolder.ParentReference.DriveId },
                Name = filesFolder.Name,
                WebUrl = filesFolder.WebUrl
            };
        }
    }

    /// <summary>
    /// Returns null only when Graph reports itemNotFound; every other error propagates.
    /// </summary>
    public static async Task<DriveItem?> GetTeamsChannelFilesFolder(
        IMSGraphProvider graphProvider,
        string idTeam,
        string idChannel,
        FeatureHelper featureHelper,
        CancellationToken token)
    {
        try
        {
            return await graphProvider.GraphClient.Teams[idTeam].Channels[idChannel].FilesFolder
                .Request().GetAsync(token);
        }
        catch (ServiceException serviceEx) when (serviceEx.IsMatch("itemNotFound"))
        {
            if (serviceEx.IsMatch("itemNotFound"))
                featureHelper.Logger.Warning(
                    "Failed to get files folder for channel {ChannelId}",
                    idChannel);
        }

        return null;
    }

    /// <summary>
    /// Yields the channel's members in pages of 100. Each member is cast to
    /// AadUserConversationMember, so any other member type throws InvalidCastException.
    /// </summary>
    public static async IAsyncEnumerable<AadUserConversationMember> GetChannelMembersAsync(
        IMSGraphProvider graphProvider,
        string idTeam,
        string idChannel,
        [EnumeratorCancellation] CancellationToken token)
    {
        var channelMembers = await graphProvider.GraphClient.Teams[idTeam].Channels[idChannel].Members
            .Request()
            .Top(100)
            .GetAsync(token);

        do
        {
            foreach (var currentPage in channelMembers.CurrentPage)
            {
                yield return (AadUserConversationMember)currentPage;
            }

            if (channelMembers.NextPageRequest == null)
            {
                yield break;
            }

            channelMembers = await channelMembers.NextPageRequest.GetAsync(token);
        } while (true);
    }

    /// <summary>
    /// Reads every team member and keeps those whose Roles contain "owner" with an exact,
    /// case-sensitive match. Members with null Roles are excluded.
    /// </summary>
    public static async Task<IReadOnlyCollection<AadUserConversationMember>> GetTeamsOwnersAsync(
        IMSGraphProvider graphProvider,
        string idTeam,
        CancellationToken token = default)
    {
        var memberList = await GetTeamMembersAsync(graphProvider, idTeam, token).Where(x =>
                x.Roles != null && x.Roles.Contains("owner"))
            .ToListAsync(token);
        return memberList;
    }

    /// <summary>
    /// Same paging as GetChannelMembersAsync, applied to the whole team, with the same cast rule.
    /// </summary>
    public static async IAsyncEnumerable<AadUserConversationMember> GetTeamMembersAsync(
        IMSGraphProvider graphProvider,
        string idTeam,
        [EnumeratorCancellation] CancellationToken token)
    {
        var teamsGroupMembers =
            await graphProvider.GraphClient.Teams[idTeam].Members.Request()
                .Top(100).GetAsync(token);

        do
        {
            foreach (var currentPage in teamsGroupMembers.CurrentPage)
            {
                yield return (AadUserConversationMember)currentPage;
            }

            if (teamsGroupMembers.NextPageRequest == null)
            {
                yield break;
            }

            teamsGroupMembers = await teamsGroupMembers.NextPageRequest.GetAsync(token);
        } while (true);
    }

    public static Task<ConversationMember> CreateMemberAsync(
        IMSGraphProvider graphProvider,
        TeamConversationMemberMetadata metadata,
        string idTeam,
        CancellationToken? token = default)
    {
        var dict = new Dictionary<string, object>
        { { "user@odata.bind", $"https://graph.microsoft.com/v1.0/users('{metadata.UserId}')" } };

        return graphProvider.GraphClient.Teams[idTeam].Members.Request()
            .AddAsync(new AadUserConversationMember { DisplayName = metadata.DisplayName, AdditionalData = dict },
                token ?? CancellationToken.None);
    }

    /// <summary>
    /// Collects every tab page with the teamsApp expansion. A 404 is retried after
    /// RestoreItemInterval until Retries is exceeded; for example, with Retries of 3 there are four
    /// attempts and three waits. After that the tabs collected so far, possibly none, are returned
    /// with a warning. Other ServiceExceptions propagate, and cancellation ends the loop and
    /// returns the list.
    /// </summary>
    public static async Task<IEnumerable<TeamsTab>> GetTeamsChannelTabsAsync(
        IMSGraphProvider graphProvider,
        string idTeam,
        string idChannel,
        FeatureHelper featureHelper,
        CancellationToken token)
    {
        var tabsList = new List<TeamsTab>();
        var retryCount = 0;
        while (!token.IsCancellationRequested)
        {
            try
            {
                var teamsChannelTabs = await graphProvider.GraphClient.Teams[idTeam]
                    .Channels[idChannel]
                    .Tabs
                    .Request()
                    .Expand("teamsApp")
                    .GetAsync(token);
                do
                {
                    tabsList.AddRange(teamsChannelTabs.CurrentPage);
                    if (teamsChannelTabs.NextPageRequest == null)
                    {
                        break;
                    }

                    teamsChannelTabs = await teamsChannelTabs.NextPageRequest.GetAsync(token);
                } while (true);

                break;
            }
            catch (ServiceException e)
            {
                if (e.StatusCode != System.Net.HttpStatusCode.NotFound)
                {
                    throw;
                }

                retryCount++;
                if (retryCount > featureHelper.Configuration.Retries && !token.IsCancellationRequested)
                {
                    featureHelper.Logger.WarningWithSource("Channel tabs not found.", nameof(TeamsFeatureHelper),
                        nameof(GetTeamsChannelTabsAsync));
                    break;
                }

                featureHelper.Logger.Information(
                    "Waiting for channel tabs, interval #{Current}/{RetryCount}[{Interval}s]",
                    retryCount,
                    featureHelper.Configuration.Retries,
                    featureHelper.Configuration.RestoreItemInterval);
                // Cancellation during the wait throws OperationCanceledException, which is not a
                // ServiceException and so leaves the method.
                await Task.Delay(featureHelper.Configuration.RestoreItemInterval, token);
            }
        }

        return tabsList;
    }

    /// <summary>
    /// Probes the user-scoped getAllMessages endpoint with a single-item request. Success means the
    /// protected API is available, and 403 means it is not. Other ServiceExceptions are logged and
    /// return false, except PaymentRequired, which is rethrown so the caller can react to it.
    /// </summary>
    public static async Task<bool> CheckIfTeamsUserProtectedApiSupportedAsync(
        string userGuid,
        IMSGraphProvider graphProvider,
        FeatureHelper featureHelper,
        CancellationToken token = default)
    {
        try
        {
            await graphProvider.GraphClient.Users[userGuid].Chats.GetAllMessages()
                .Request()
                .Top(1)
                .GetAsync(token);
            return true;
        }
        catch (ServiceException serviceException) when (serviceException.StatusCode ==
                                                        System.Net.HttpStatusCode.Forbidden)
        {
            featureHelper.Logger.Warning("Teams Protected API is not used. \"{ErrorMessage}\"",
                serviceException.Error.Message);
            return false;
        }
        catch (ServiceException serviceException)
        {
            featureHelper.Logger.Information(
                "Failed to check for Protected API support: \"{ErrorMessage}\" - code: {Code}",
                serviceException.Error.Message, serviceException.Error.Code);
            if (serviceException.IsMatch("PaymentRequired"))
                throw;
            return false;
        }
    }

    /// <summary>
    /// Same probe on a channel's messages. It throws right away if already cancelled, and it logs a
    /// 403 at Information level, not as a warning.
    /// </summary>
    public static async Task<bool> CheckIfTeamsProtectedApiSupportedAsync(
        string teamGuid,
        string channelGuid,
        IMSGraphProvider graphProvider,
        FeatureHelper featureHelper,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            await graphProvider.GraphClient.Teams[teamGuid].Channels[channelGuid]
                .Messages.Request()
                .Top(1)
                .GetAsync(token);
            return true;
        }
        catch (ServiceException serviceException) when (serviceException.StatusCode ==
                                                        System.Net.HttpStatusCode.Forbidden)
        {
            featureHelper.Logger.Information("Teams Protected API is not used. \"{ErrorMessage}\"",
                serviceException.Error.Message);
            return false;
        }
        catch (ServiceException serviceException)
        {
            featureHelper.Logger.Information(
                "Failed to check for Protected API support: \"{ErrorMessage}\" - code: {Code}",
                serviceException.Error.Message, serviceException.Error.Code);
            if (serviceException.IsMatch("PaymentRequired"))
            {
                throw;
            }

            return false;
        }
    }

    /// <summary>
    /// Reads the team group's root site, with up to five attempts 60 seconds apart for not-found
    /// errors, and returns null when all five fail. The wait also runs after the fifth attempt.
    /// unauthenticated and generalException errors become TeamSiteUnavailableException, and other
    /// errors propagate.
    /// </summary>
    public static async Task<Site?> GetTeamSite(string teamId, IMSGraphProvider graphProvider,
        FeatureHelper featureHelper, CancellationToken cancellationToken)
    {
        Site? site = null;
        var retryCount = 1;
        do
        {
            // 0 returns the site; 1 logs, waits and lets the loop condition decide whether to try
            // again.
            int getSiteResult; //0 - success, 1 - continue retry
            try
            {
                site = await graphProvider.GraphClient.Groups[teamId].Sites["root"].Request()
                    .GetAsync(cancellationToken);
                getSiteResult = 0;
            }
            catch (ServiceException ex) when (ex.IsMatch("ResourceNotFound") || ex.IsMatch("NotFound") ||
                                              (ex.IsMatch("UnknownError") &&
                                               ex.StatusCode == System.Net.HttpStatusCode.NotFound))
            {
                getSiteResult = 1;
            }
            catch (ServiceException ex) when (ex.IsMatch("unauthenticated") || ex.IsMatch("generalException"))
            {
                featureHelper.Logger.ErrorWithSource(
                    $"Couldn't get site for team '{teamId}', it might be temporary unavailable due to site address change",
                    nameof(TeamsFeatureHelper),
                    nameof(GetTeamSite));
                throw new TeamSiteUnavailableException($"Couldn't get site for team '{teamId}'", ex);
            }

            switch (getSiteResult)
            {
                case 0:
                    return site;
                case 1:
                    featureHelper.Logger.Warning(
                        "Failed to get Team site, retrying in {Delay}s... [{RetryNo}/{RetryLimit}]",
                        60, retryCount,
                        5);
                    await Task.Delay(TimeSpan.FromSeconds(60),
                        cancellationToken);
                    break;
            }
        } while (++retryCount <= 5 &&
                 !cancellationToken.IsCancellationRequested);

        return null;
    }

    /// <summary>
    /// Finds the SharePoint site of the first object in IncludeInRestore, at PointInTime or at the
    /// current Unix time in milliseconds. If that object is not a site, its parent is used instead,
    /// going up one level only. A missing object throws ArgumentNullException, and an empty
    /// IncludeInRestore returns an empty string.
    /// </summary>
    public static async Task<string> GetTeamSiteUrlForRestoreFiles(
    ICloudTask task,
    IPublicCloudRestService restService)
    {
        if (task.Options.IncludeInRestore.Count == 0)
        {
            return string.Empty;
        }

        var currentObject = await restService.GetProtectedObjectAsync(
            task.Options.IncludeInRestore.First(),
            task.Options.PointInTime ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            task.CancellationSource.Token);
        ArgumentNullException.ThrowIfNull(currentObject, nameof(currentObject));

        if (currentObject.Type != ProtectedObjectType.SharepointSite)
        {
            currentObject = await restService.GetProtectedObjectAsync(
                currentObject.ParentGuid,
                task.Options.PointInTime ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                task.CancellationSource.Token);
            ArgumentNullException.ThrowIfNull(currentObject, nameof(currentObject));
        }

        var webUrl = SharePointFeatureHelper.WebUrlFromMetadata(currentObject.LastVersion.Metadata?.Value);
        return webUrl.Length >= 5 ? string.Join('/', webUrl.Split('/').Take(5)) : string.Empty;
    }
    #endregion Public Methods
}

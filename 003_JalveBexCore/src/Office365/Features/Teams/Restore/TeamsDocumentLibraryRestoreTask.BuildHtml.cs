/*
 * Renders a set of Teams messages into one standalone HTML page for a restore. ToHtmlStringAsync
 * picks the thread roots, sorts them by send time and, for each root, appends its rendered block
 * followed by its sorted replies inside a responses container. ParseMessage renders each message
 * in its own AngleSharp document, building the avatar, name, date and body nodes with
 * CreateElement. Message bodies pass through ConvertEmojiXhtmlToHtmlUnicode and then
 * ChangeStyleMessageAttachmentsAsync before they are inserted as HTML, while names and initials
 * are inserted as plain text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Io;
using JalveBex.Core.Office365.DTO.Teams;

namespace JalveBex.Core.Office365.Features.Teams.Restore;

internal static class TeamsChatBuilder
{
    /// <summary>
    /// Placeholder tokens that are replaced in the title template built in ToHtmlStringAsync. They
    /// must match the braces in that template exactly, or Replace leaves the raw token in the page.
    /// </summary>
    private const string ChannelName = "{CHANNEL_NAME}";
    private const string RestorePeriod = "{RESTORE_PERIOD}";
    /// <summary>
    /// Used as the whole style of attachment divs, and appended to the existing style of anchors
    /// inside them.
    /// </summary>
    private const string displayBlock = "display:block;";
    /// <summary>
    /// Stylesheet for the class names emitted by ParseMessage and ToHtmlStringAsync, such as
    /// avatar, message-container, name-and-date, responses-container and title.
    /// </summary>
    private const string StyleSection = "<style>body { font-family:-apple-system,BlinkMacSystemFont,\"SegoeUI\",Roboto,\"HelveticaNeue\",sans-serif; background-color: #fafafa; font-size:12px; } .avatar-and-message-container { margin:10px; } .avatar { border-radius:50%; border:1px solid #277fed; width:50px; height:50px; display:flex; justify-content: center; margin:10px0; } .avatar > div { align-self: center; font-weight: bold; font-size: 17px; } .message-container { background-color: #fff; box-shadow: 00 1px 0 #000000; width: 100%; margin-left: 10px; } .avatar-and-message { display: flex; margin-top: 10px; } .name { font-weight : bold; margin: 10px 12px } .name-and-date { display: flex; } .date { margin: 10px 0 } .message { margin: 012px 10px 12px; } .responses-container { margin: 10px 0 0 65px; } .logo-and-title img { max-height: 20rem; max-width: 75%; object-fit: contain; object-position: left; margin-left: 20px; } .title { font-size: 17px; margin: 0 0 20px 32px; color: #787878; }</style>";

    /// <summary>
    /// Matches one whole emoji element, lazily up to the first closing tag, ignoring case. Because
    /// '.' does not match a newline without Singleline, an element that spans lines is left as it
    /// is.
    /// </summary>
    private static Regex EmojiTagRegex { get; } = new Regex(@"<emoji.*?<\/emoji>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Captures the text of the first double-quoted alt attribute inside an emoji element that has
    /// already been matched.
    /// </summary>
    private static Regex EmojiAltRegex { get; } = new Regex(@"alt=""(.*?)""", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Extension over a message collection. The channel and the optional date range only affect the
    /// title line, not which messages are rendered.
    /// </summary>
    public static async Task<string> ToHtmlStringAsync(this IReadOnlyCollection<TeamsMessage> messages, string? channel = null, DateTimeOffset? startDate = default, DateTimeOffset? endDate = default)
    {
        // A thread root is a message with no parent, or one whose parent id is its own id. A reply
        // whose parent is not in the collection is therefore never rendered.
        var parentMessages = messages
            .Where(msg => (msg.IdParentMessage == msg.IdMessage || msg.IdParentMessage == null))
            .OrderBy(x => x.DateTimeSent)
            .ToList();

        StringBuilder builder = new("<html>");
        builder.Append("<head><meta charset=\"UTF-8\"><style>body { font-family:-apple-system,BlinkMacSystemFont,\"SegoeUI\",Roboto,\"HelveticaNeue\",sans-serif; background-color: #fafafa; font-size:12px; } .avatar-and-message-container { margin:10px; } .avatar { border-radius:50%; border:1px solid #277fed; width:50px; height:50px; display:flex; justify-content: center; margin:10px0; } .avatar > div { align-self: center; font-weight: bold; font-size: 17px; } .message-container { background-color: #fff; box-shadow: 00 1px 0 #000000; width: 100%; margin-left: 10px; } .avatar-and-message { display: flex; margin-top: 10px; } .name { font-weight : bold; margin: 10px 12px } .name-and-date { display: flex; } .date { margin: 10px 0 } .message { margin: 012px 10px 12px; } .responses-container { margin: 10px 0 0 65px; } .logo-and-title img { max-height: 20rem; max-width: 75%; object-fit: contain; object-position: left; margin-left: 20px; } .title { font-size: 17px; margin: 0 0 20px 32px; color: #787878; }</style></head>");
        builder.Append(StyleSection);
        builder.Append("<body>");
        builder.Append("<div class=\"page-container\">");

        var date = "RESTORE";

        // When either bound is missing, the title shows the current UTC time instead of a range.
        // The hh/tt pattern gives a 12-hour clock, so 14:05 prints as 02:05:00 PM.
        if (startDate == default || endDate == default)
        {
            date = $"{date} {DateTime.UtcNow:yyyy-MM-dd hh:mm:ss tt} (UTC)";
        }
        else
        {
            date = $"{date} {startDate:yyyy-MM-dd hh:mm:ss tt} to {endDate:yyyy-MM-dd hh:mm:ss tt} (UTC)";
        }

        // A null channel becomes empty, so the title then starts with " - RESTORE".
        var logoAndTitleBlock = @"<div class=""logo-and-title""><div class=""title"">{CHANNEL_NAME} - {RESTORE_PERIOD}</div>";
        logoAndTitleBlock = logoAndTitleBlock.Replace(ChannelName, channel ?? "")
            .Replace(RestorePeriod, date);

        builder.Append(logoAndTitleBlock);

        foreach (var teamsMessage in parentMessages)
        {
            builder.Append("<div class=\"avatar-and-message-container\">");
            var parentMessage = await ParseMessage(teamsMessage);
            builder.Append(parentMessage);

            // Replies are found by scanning the whole collection once per root, so the work grows
            // with roots times messages. The self-parent check keeps a root from being listed as
            // its own reply.
            var responses = messages
                .Where(m => m.IdParentMessage == teamsMessage.IdMessage && m.IdParentMessage != m.IdMessage)
                .OrderBy(x => x.DateTimeSent)
                .ToList();

            // The responses container is opened and closed only when replies exist, so a root
            // without replies gets no empty wrapper.
            if (responses.Any())
            {
                builder.Append(@"<div class=""responses-container"">");
            }
            foreach (var response in responses)
            {
                var responseMessage = await ParseMessage(response);
                builder.Append(responseMessage);
            }
            if (responses.Any())
            {
                builder.Append("</div>");
            }
            builder.Append("</div>");
        }

        builder.Append("</div></body></html>");

        return builder.ToString();
    }

    /// <summary>
    /// Builds one message block in a fresh AngleSharp document, opened from an in-memory string
    /// that is declared as UTF-8 text/html.
    /// </summary>
    private static async Task<string> ParseMessage(TeamsMessage teamsMessage)
    {
        var config = Configuration.Default;
        using var context = BrowsingContext.New(config);

        using var document = await context.OpenAsync(req => req
            .Header("Content-Type", new System.Net.Http.Headers.MediaTypeHeaderValue("text/html") { CharSet = Encoding.UTF8.WebName }.ToString())
            .Content(@"<div class=""avatar-and-message""></div>"));

        // Each class lookup returns the first match. The document is new, so every class occurs
        // once, but each query must come after the append that creates its target.
        var mainBlocks = document.QuerySelector("div.avatar-and-message");
        ArgumentNullException.ThrowIfNull(mainBlocks, nameof(mainBlocks));

        mainBlocks.AppendChild(CreateElement(document, "div", @"avatar"));

        var avatarBlock = document.QuerySelector(@"div.avatar");
        ArgumentNullException.ThrowIfNull(avatarBlock, nameof(avatarBlock));

        // Initials and From are set as TextContent, so any markup in them is shown literally
        // rather than parsed.
        avatarBlock.AppendChild(CreateElement(document, "div", null, teamsMessage.Initials));

        mainBlocks.AppendChild(CreateElement(document, "div", @"message-container"));

        var messageBlocks = document.QuerySelector(@"div.message-container");
        ArgumentNullException.ThrowIfNull(messageBlocks, nameof(messageBlocks));

        messageBlocks.AppendChild(CreateElement(document, "div", "name-and-date"));

        var nameDateBlock = document.QuerySelector("div.name-and-date");
        ArgumentNullException.ThrowIfNull(nameDateBlock, "namDateBlocks");

        nameDateBlock.AppendChild(CreateElement(document, "div", "name", teamsMessage.From));
        // DateTimeSent is Unix milliseconds; for example, 0 renders as 1970-01-01 12:00:00 AM
        // (UTC).
        nameDateBlock.AppendChild(CreateElement(document, "div", "date", $"{DateTimeOffset.FromUnixTimeMilliseconds(teamsMessage.DateTimeSent).UtcDateTime.ToString("yyyy-MM-dd hh:mm:ss tt")} (UTC)"));

        var messageElement = CreateElement(document, "div", "message");
        // A null or empty body is replaced with a fixed deleted-message notice. Otherwise, emoji
        // tags are flattened first and attachment styling is applied second. The result is
        // assigned to InnerHtml, so it is parsed as markup.
        messageElement.InnerHtml = await ChangeStyleMessageAttachmentsAsync(string.IsNullOrEmpty(teamsMessage.Body) ? "Message has been deleted." : ConvertEmojiXhtmlToHtmlUnicode(teamsMessage.Body));
        messageBlocks.AppendChild(messageElement);

        // Serializes the whole parsed document, not only the avatar-and-message div.
        return document.ToHtml();
    }

    /// <summary>
    /// Each pass finds the first remaining emoji element and replaces every identical copy of it in
    /// the message. The loop ends once no emoji element is left.
    /// </summary>
    public static string ConvertEmojiXhtmlToHtmlUnicode(string message)
    {
        for (var match = EmojiTagRegex.Match(message); match.Success; match = EmojiTagRegex.Match(message))
        {
            var xhtmlEmoji = match.Value;
            var unicodeValue = string.Empty;

            if (EmojiAltRegex.Match(xhtmlEmoji) is { Success: true } unicodeMatch)
            {
                var altValue = unicodeMatch.Groups[1].Value;
                // Keeps at most the first two UTF-16 characters of the alt text, which is enough
                // for one emoji stored as a surrogate pair. For example, the alt '👍🏽' (four units)
                // becomes '👍'. An element with no alt attribute is simply removed.
                unicodeValue = altValue[..Math.Min(altValue.Length, 2)];
            }

            message = message.Replace(xhtmlEmoji, unicodeValue);
        }

        return message;
    }

    /// <summary>
    /// Parses the body HTML into its own document and forces display:block on
    /// OwaReferenceAttachments divs, the divs nested in them and the links inside those. It then
    /// returns only the body's inner HTML, which drops the html/head/body wrapper added by parsing.
    /// </summary>
    private static async Task<string> ChangeStyleMessageAttachmentsAsync(string attachmentsHtml)
    {
        var config = Configuration.Default;
        using var context = BrowsingContext.New(config);

        using var document = await context.OpenAsync(req => req
            .Header("Content-Type", new System.Net.Http.Headers.MediaTypeHeaderValue("text/html") { CharSet = Encoding.UTF8.WebName }.ToString())
            .Content(attachmentsHtml));

        // The selector passes run only when at least one div carries an id attribute.
        if (document.All.Any(x => x.LocalName == "div" && x.HasAttribute("id")))
        {
            foreach (var owaReferenceAttachmentsBlock in document.QuerySelectorAll(@"div#OwaReferenceAttachments"))
            {
                // SetAttribute replaces any style the div already had.
                owaReferenceAttachmentsBlock.SetAttribute("style", displayBlock);
            }

            foreach (var owaReferenceAttachmentsChildBlock in document.QuerySelectorAll(@"div#OwaReferenceAttachments div"))
            {
                owaReferenceAttachmentsChildBlock.SetAttribute("style", displayBlock);
            }

            foreach (var anchor in document.QuerySelectorAll(@"div#OwaReferenceAttachments div a"))
            {
                // Anchors keep their own style with display:block appended, so 'color:red;'
                // becomes 'color:red;display:block;'.
                var anchorBlockNewStyle = $"{anchor.GetAttribute("style") ?? string.Empty}{displayBlock}";
                anchor.SetAttribute("style", anchorBlockNewStyle);
            }
        }

        // Throws if the parsed document has no body.
        return document.Body?.InnerHtml ?? throw new InvalidOperationException("Missing body");
    }

    /// <summary>
    /// The class and the content are applied only when they are non-empty. Content is set as text
    /// and is never parsed as markup.
    /// </summary>
    private static IElement CreateElement(IDocument document, string htmlTag, string? cssClass, string? content = null)
    {
        var div = document.CreateElement(htmlTag);

        if (!string.IsNullOrEmpty(cssClass))
        {
            div.ClassName = cssClass;
        }

        if (!string.IsNullOrEmpty(content))
        {
            div.TextContent = content;
        }

        return div;
    }
}

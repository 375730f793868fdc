// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// Messages and their MIME: a message's subject, addresses, dates, body and attachments are read from its MIME
// (as Exchange does when an item is created from MIME), and MIME is built for messages given by fields.
using MimeKit;
using MimeKit.Text;

namespace M365.Store;

public static class MimeParts
{
    /// <summary>Parses MIME bytes; throws StoreException(ErrorMimeContentConversionFailed) when they are not MIME.</summary>
    public static MimeMessage Parse(byte[] mime)
    {
        if (mime == null || mime.Length == 0)
        {
            throw new StoreException("ErrorMimeContentConversionFailed", "The MIME content is empty.");
        }

        try
        {
            using var stream = new MemoryStream(mime);
            var message = MimeMessage.Load(stream);
            if (message.Headers.Count == 0)
            {
                throw new FormatException("no headers");
            }

            return message;
        }
        catch (Exception e) when (e is FormatException or ParseException)
        {
            throw new StoreException("ErrorMimeContentConversionFailed", "Content conversion failed: " + e.Message);
        }
    }

    /// <summary>Sets the message's fields from its MIME (kept as given).</summary>
    public static void Apply(MailItem item, byte[] mime, bool keepReceived = false)
    {
        var message = Parse(mime);
        item.Mime = mime;
        item.Subject = message.Subject ?? string.Empty;
        item.From = message.From.Mailboxes.Select(ToRecipient).FirstOrDefault() ?? message.Sender?.Let(ToRecipient);
        item.To = message.To.Mailboxes.Select(ToRecipient).ToList();
        item.Cc = message.Cc.Mailboxes.Select(ToRecipient).ToList();
        item.Bcc = message.Bcc.Mailboxes.Select(ToRecipient).ToList();
        item.InternetMessageId = message.MessageId == null ? null : "<" + message.MessageId + ">";
        if (message.Date != DateTimeOffset.MinValue)
        {
            item.Sent = message.Date.ToUniversalTime();
            if (!keepReceived)
            {
                item.Received = item.Sent;
            }
        }

        if (message.HtmlBody != null)
        {
            item.BodyType = "HTML";
            item.Body = message.HtmlBody;
        }
        else
        {
            item.BodyType = "Text";
            item.Body = message.TextBody ?? string.Empty;
        }

        var attachments = new List<AttachmentEntry>();
        var n = 0;
        foreach (var part in message.BodyParts)
        {
            var isAttachment = part.IsAttachment;
            var isInline = !isAttachment && part.ContentId != null && part is MimePart { ContentType.MediaType: not "text" };
            if (!isAttachment && !isInline && part is not MessagePart)
            {
                continue;
            }

            using var content = new MemoryStream();
            string kind = "File";
            string name;
            if (part is MessagePart attachedMessage)
            {
                kind = "Item";
                attachedMessage.Message.WriteTo(content);
                name = attachedMessage.Message.Subject ?? "Attached message";
            }
            else
            {
                var mimePart = (MimePart)part;
                mimePart.Content?.DecodeTo(content);
                name = mimePart.FileName ?? part.ContentType.Name ?? $"attachment{n + 1}";
            }

            // Attachment ids here are the item's id, a colon and the attachment's index among the
            // parts kept, so they are readable and follow MIME order, unlike the opaque ids
            // Exchange gives.
            attachments.Add(new AttachmentEntry
            {
                Id = $"{item.Id}:{n++}",
                Kind = kind,
                Name = name,
                ContentType = part.ContentType.MimeType,
                ContentId = part.ContentId,
                IsInline = isInline,
                Content = content.ToArray(),
                Modified = item.Sent,
            });
        }

        item.Attachments = attachments;
    }

    /// <summary>MIME for a message given by fields in the tenant file.</summary>
    public static byte[] Build(Recipient from, IEnumerable<Recipient> to, IEnumerable<Recipient> cc, string subject, string body, bool html,
        DateTimeOffset date, IEnumerable<(string Name, string ContentType, byte[] Content)> attachments, string messageId)
    {
        var message = new MimeMessage();
        if (from != null)
        {
            message.From.Add(new MailboxAddress(from.Name, from.Address));
        }

        message.To.AddRange(to.Select(r => new MailboxAddress(r.Name, r.Address)));
        message.Cc.AddRange(cc.Select(r => new MailboxAddress(r.Name, r.Address)));
        message.Subject = subject ?? string.Empty;
        message.Date = date;
        message.MessageId = messageId;
        var builder = new BodyBuilder();
        if (html)
        {
            builder.HtmlBody = body ?? string.Empty;
        }
        else
        {
            builder.TextBody = body ?? string.Empty;
        }

        foreach (var (name, contentType, content) in attachments)
        {
            builder.Attachments.Add(name, content, ContentType.Parse(contentType ?? "application/octet-stream"));
        }

        message.Body = builder.ToMessageBody();
        using var stream = new MemoryStream();
        message.WriteTo(FormatOptions.Default, stream);
        return stream.ToArray();
    }

    /// <summary>MIME for an item that has none of its own (an event: its text and an iCalendar part).</summary>
    public static byte[] ForEvent(MailItem item, string ownerAddress)
    {
        var subject = (string)item.Graph?["subject"] ?? item.Subject ?? string.Empty;
        var start = (string)item.Graph?["start"]?["dateTime"];
        var end = (string)item.Graph?["end"]?["dateTime"];
        var calendar = string.Join("\r\n",
            "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//M365 stand-in//EN", "METHOD:PUBLISH", "BEGIN:VEVENT",
            $"UID:{item.Id}", $"SUMMARY:{subject}", $"DTSTART:{IcalTime(start)}", $"DTEND:{IcalTime(end)}",
            $"ORGANIZER:mailto:{ownerAddress}", "END:VEVENT", "END:VCALENDAR", string.Empty);
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(null, ownerAddress));
        message.Subject = subject;
        message.Date = item.Created;
        var alternative = new MultipartAlternative
        {
            new TextPart(TextFormat.Html) { Text = (string)item.Graph?["body"]?["content"] ?? string.Empty },
            new TextPart("calendar") { Text = calendar, ContentType = { Parameters = { { "method", "PUBLISH" } } } },
        };
        message.Body = alternative;
        using var stream = new MemoryStream();
        message.WriteTo(FormatOptions.Default, stream);
        return stream.ToArray();
    }

    private static string IcalTime(string graphDateTime) =>
        DateTime.TryParse(graphDateTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
            ? t.ToString("yyyyMMdd'T'HHmmss'Z'")
            : DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");

    private static Recipient ToRecipient(MailboxAddress address) => new(string.IsNullOrEmpty(address.Name) ? null : address.Name, address.Address);

    private static TResult Let<T, TResult>(this T value, Func<T, TResult> f) => f(value);
}

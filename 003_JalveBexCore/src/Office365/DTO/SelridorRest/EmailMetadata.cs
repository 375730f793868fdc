/*
 * Describes an email for JSON: numeric dates, sender, subject, HTML body, recipients, attachments,
 * and optional calendar and Teams details. MessageToMimeMessageAsync turns only the sender,
 * subject, date and body into a MimeKit message. Recipients, attachments and the nested calendar
 * and Teams data are not copied into it.
 */
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.DTO.Constants;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SelridorRest;

public class EmailMetadata : IMetadata
{
    /// <summary>
    /// MessageToMimeMessageAsync reads this as Unix milliseconds, so a value of 1000 gives one
    /// second after the Unix epoch.
    /// </summary>
    [JsonProperty("date")] public long Date { get; set; }

    [JsonProperty("receiveSentDateTime")] public long ReceiveSentDateTime { get; set; }

    [JsonProperty("from")] public string From { get; set; }

    [JsonProperty("subject")] public string Subject { get; set; }

    [JsonProperty("body")] public string Body { get; set; }

    /// <summary>
    /// Any object initializer must set this, because it is marked required.
    /// </summary>
    [JsonProperty("calendar")] public required EmailCalendar Calendar { get; set; }

    [JsonProperty("hasAttachment")] public bool HasAttachment { get; set; }

    [JsonProperty("teams")] public EmailTeam? Teams { get; set; }

    /// <summary>
    /// Recipient lists start empty rather than null, so callers can add to them straight away.
    /// </summary>
    [JsonProperty("to")] public List<string> To { get; set; } = new();
    [JsonProperty("cc")] public List<string> Cc { get; set; } = new();
    [JsonProperty("bcc")] public List<string> Bcc { get; set; } = new();

    [JsonProperty("attachments")] public List<EmailAttachment> Attachments { get; set; } = new();

    /// <summary>
    /// The message as MIME: its sender, subject, date and HTML body.
    /// </summary>
    public Task<MimeKit.MimeMessage> MessageToMimeMessageAsync(CancellationToken token)
    {
        // Cancellation is checked once before the message is built. The rest runs synchronously,
        // and the result is wrapped in a completed task.
        token.ThrowIfCancellationRequested();
        var message = new MimeKit.MimeMessage
        {
            Subject = Subject ?? string.Empty,
            Date = DateTimeOffset.FromUnixTimeMilliseconds(Date),
            Body = new MimeKit.BodyBuilder { HtmlBody = Body ?? string.Empty }.ToMessageBody()
        };
        // A null sender, or one that fails to parse, leaves From empty instead of throwing.
        if (MimeKit.MailboxAddress.TryParse(From ?? string.Empty, out var from))
        {
            message.From.Add(from);
        }

        return Task.FromResult(message);
    }

    public class EmailCalendar
    {
        [JsonProperty("method")] public string Method { get; set; }
    }

    public class EmailAttachment
    {
        [JsonProperty("name")] public string Name { get; set; }

        [JsonProperty("size")] public long Size { get; set; }
    }

    public class EmailTeam
    {
        /// <summary>
        /// The property IdChat maps to the JSON key chatId, which does not follow the naming of the
        /// other id keys.
        /// </summary>
        [JsonProperty("chatId")] public string IdChat { get; set; }

        [JsonProperty("idTeam")] public string? IdTeam { get; set; }

        [JsonProperty("idChannel")] public required string IdChannel { get; set; }

        [JsonProperty("idMessage")] public required string IdMessage { get; set; }

        [JsonProperty("idParentMessage")] public string? IdParentMessage { get; set; }

        [JsonProperty("channelType")] public string? ChannelType { get; set; }

        [JsonProperty("displayName")] public string? DisplayName { get; set; }

        [JsonProperty("initials")] public string Initials { get; set; }

        /// <summary>
        /// This uses the key external_api, the only snake-case key in this type.
        /// </summary>
        [JsonProperty("external_api")] public ExternalApiType? ExternalApi { get; set; }
    }
}

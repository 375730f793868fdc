using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Teams;

/// <summary>
/// Stored form of a Teams message; IdChannel and ChannelType are not serialized, so they are empty
/// after reading back.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class TeamsMessage
{
    [JsonProperty] public string Initials { get; set; }
    [JsonProperty] public string From { get; set; }
    /// <summary>
    /// Sent time held as a number; its unit is set by whoever fills it.
    /// </summary>
    [JsonProperty] public long DateTimeSent { get; set; }
    [JsonProperty] public required string IdMessage { get; set; }
    [JsonProperty] public string IdParentMessage { get; set; }
    [JsonProperty] public string Body { get; set; }
    [JsonProperty] public ICollection<TeamsMessageAttachment> Attachments { get; set; }
    public required string IdChannel { get; set; }
    public string ChannelType { get; set; }
    [JsonProperty] public string ChatId { get; set; }

    /// <summary>
    /// The sender's mailbox, when it is known.
    /// </summary>
    public MimeKit.MailboxAddress FromChatMember { get; set; }

    /// <summary>
    /// The preview form of a backed-up message; a Teams message id is the time it was sent, in Unix
    /// milliseconds.
    /// </summary>
    public static implicit operator TeamsMessage(TeamsEmail email) => new()
    {
        IdMessage = email.MessageId,
        IdParentMessage = email.ParentMessageId,
        IdChannel = email.ChannelId,
        ChannelType = email.ChannelType,
        ChatId = email.ChatId,
        DateTimeSent = Convert.ToInt64(email.MessageId),
        Initials = email.Initials,
        From = email.DisplayName,
        Body = email.Body,
        FromChatMember = email.FromChatMember,
    };
}

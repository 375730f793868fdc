using JalveBex.Core.Office365.DTO.Constants;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Office365.DTO.Teams;

/// <summary>
/// Teams message identity for mail. Only JsonProperty members serialize; Subject, Body and
/// ExternalApi stay in memory.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public sealed class TeamsEmail
{
    [JsonProperty] public string SenderId { get; set; }

    /// <summary>
    /// The user type is written by name, not number, so renaming enum members changes the stored
    /// form.
    /// </summary>
    [JsonProperty]
    [JsonConverter(typeof(StringEnumConverter))]
    public UserType? SenderUserType { get; set; }

    /// <summary>
    /// The JSON keys differ from the property names; renaming the properties keeps the stored
    /// format.
    /// </summary>
    [JsonProperty("AadGroupId")] public string TeamId { get; set; }
    [JsonProperty("ThreadId")] public required string ChannelId { get; set; }
    [JsonProperty("ThreadType")] public string ChannelType { get; set; }
    [JsonProperty] public required string MessageId { get; set; }
    [JsonProperty] public string ParentMessageId { get; set; }

    [JsonProperty] public string Initials { get; set; }
    [JsonProperty] public string DisplayName { get; set; }

    [JsonIgnore] public string Subject { get; set; }
    [JsonIgnore] public string Body { get; set; }

    [JsonProperty] public string ChatId { get; set; }

    [JsonIgnore] public ExternalApiType? ExternalApi { get; set; }

    /// <summary>
    /// The chat of a message that the mailbox gives (the Graph messages carry it in ChannelId).
    /// </summary>
    [JsonIgnore] public string UniqueId { get; set; }

    [JsonIgnore] public MimeKit.MailboxAddress FromChatMember { get; set; }

    /// <summary>
    /// The chat's preview is to be written again for this message.
    /// </summary>
    [JsonIgnore] public bool UpdatePreview { get; set; }
}

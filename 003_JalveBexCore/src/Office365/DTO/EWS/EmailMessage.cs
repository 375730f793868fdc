/*
 * Holds selected fields of an EWS email message for JSON serialization. Properties marked
 * JsonProperty are written, while Body, Size and IsValid are excluded from the JSON.
 */
using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;

namespace JalveBex.Core.Office365.DTO.EWS;
using Newtonsoft.Json;

public class EmailMessage
{
    [JsonProperty]
    public ItemId? Id { get; set; }

    [JsonProperty]
    public string? ParentFolderId { get; set; }

    [JsonProperty]
    public DateTime DateTimeSent { get; set; }

    [JsonProperty]
    public DateTime DateTimeReceived { get; set; }

    [JsonProperty]
    public DateTime LastModifiedTime { get; set; }

    [JsonProperty]
    public Microsoft.Exchange.WebServices.Data.EmailAddress? From { get; set; }

    [JsonProperty]
    public bool HasAttachments { get; set; }

    /// <summary>
    /// Recipients are held as plain strings, unlike From, which keeps the EWS address type.
    /// </summary>
    [JsonProperty]
    public List<string>? ToRecipients { get; set; }

    [JsonProperty]
    public List<string>? CcRecipients { get; set; }

    [JsonProperty]
    public List<string>? BccRecipients { get; set; }

    [JsonProperty]
    public string? Subject { get; set; }

    [JsonIgnore]
    public string? Body { get; set; }

    [JsonIgnore]
    public long? Size { get; set; }

    /// <summary>
    /// True only when Id, ParentFolderId, Subject and From are all non-null; recipients, dates and
    /// Body play no part.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => Id != null
                           && ParentFolderId != null
                           && Subject != null
                           && From != null;
}

/*
 * Defines JSON shapes with lower-case property names for email metadata, plus small copies of the
 * Graph body and address types. EmailBody and EmailAddress copy their values from the Graph object
 * in the constructor and need a non-null argument.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Exchange;

public class EmailBody
{
    public EmailBody(Microsoft.Graph.ItemBody body)
    {
        this.Content = body.Content;
        this.ContentType = body.ContentType;
    }

    [JsonProperty("content")]
    public string? Content {get; set;}
    [JsonProperty("contentType")]
    public Microsoft.Graph.BodyType? ContentType {get; set;}
}

public class EmailCalendarMetadate
{
    [JsonProperty("method")]
    public required string Method {get; set;}
}

public class EmailAddress
{
    public EmailAddress(Microsoft.Graph.EmailAddress emailAddress)
    {
        Address = emailAddress.Address;
        Name = emailAddress.Name;
    }

    [JsonProperty("address")]
    public string? Address {get; set;}
    [JsonProperty("name")]
    public string? Name {get; set;}
}

/// <summary>
/// Date is held as a long, and From and To as strings rather than Graph types. Attachments starts
/// as an empty list, and Calendar must be set in an object initializer.
/// </summary>
public class EmailMetadata
{
    [JsonProperty("attachments")]
    public List<AttachmentMetadate> Attachments {get; set;} = new List<AttachmentMetadate>();
    [JsonProperty("calendar")]
    public required EmailCalendarMetadate Calendar {get; set;}
    [JsonProperty("date")]
    public long Date  {get; set;}
    [JsonProperty("from")]
    public string? From {get; set;}
    [JsonProperty("subject")]
    public string? Subject {get; set;}
    [JsonProperty("to")]
    public List<string>? To {get; set;}
}

/*
 * Describes a team for JSON: identity, description, web URL, optional Microsoft Graph
 * specialization and visibility, and nested member, guest, messaging and fun settings. The member
 * and guest settings hold nullable flags, so a flag that was never set can be told apart from
 * false. All types here use opt-in serialization, so only attributed members are written.
 */
using JalveBex.Core.Infrastructure.Feature;
using Microsoft.Graph;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SelridorRest.Teams;

[JsonObject(MemberSerialization.OptIn)]
public class TeamMetadata : ITeamsMetadata
{
    [JsonProperty(PropertyName = "id")]
    public string Id { get; set; }

    [JsonProperty(PropertyName = "displayName")]
    public string DisplayName { get; set; }

    [JsonProperty(PropertyName = "description")]
    public string? Description { get; set; }

    [JsonProperty(PropertyName = "webUrl")]
    public string WebUrl { get; set; }
    
    /// <summary>
    /// Specialization and Visibility use Microsoft.Graph enum types. Unless a string enum converter
    /// is configured, Newtonsoft writes them as numbers.
    /// </summary>
    [JsonProperty(PropertyName = "specialization")]
    public TeamSpecialization? Specialization { get; set; }

    [JsonProperty(PropertyName = "visibility")]
    public TeamVisibilityType? Visibility { get; set; }

    [JsonProperty("memberSettings")]
    public TeamsMemberSettings? MemberSettings { get; set; }

    [JsonProperty("guestSettings")]
    public TeamsGuestSettings? GuestSettings { get; set; }

    [JsonProperty("messagingSettings")]
    public TeamsMessagingSettings? MessagingSettings { get; set; }

    [JsonProperty("funSettings")]
    public TeamsFunSettings? FunSettings { get; set; }

    /// <summary>
    /// The property Owners reads and writes the key Owner, with a capital O, unlike the camel-case
    /// keys above it.
    /// </summary>
    [JsonProperty("Owner")]
    public List<string>? Owners { get; set; }
}

[JsonObject(MemberSerialization.OptIn)]
public class TeamsMemberSettings
{
    /// <summary>
    /// These flags carry JsonProperty without a name, so their keys match the property names, such
    /// as AllowDeleteChannels.
    /// </summary>
    [JsonProperty]
    public bool? AllowCreateUpdateChannels { get; set; }

    [JsonProperty]
    public bool? AllowCreatePrivateChannels { get; set; }

    [JsonProperty]
    public bool? AllowDeleteChannels { get; set; }

    [JsonProperty]
    public bool? AllowAddRemoveApps { get; set; }

    [JsonProperty]
    public bool? AllowCreateUpdateRemoveTabs { get; set; }

    [JsonProperty]
    public bool? AllowCreateUpdateRemoveConnectors { get; set; }
}

[JsonObject(MemberSerialization.OptIn)]
public class TeamsGuestSettings
{
    [JsonProperty]
    public bool? AllowCreateUpdateChannels { get; set; }

    [JsonProperty]
    public bool? AllowDeleteChannels { get; set; }
}

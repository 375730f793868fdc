/*
 * Describes a team conversation member by id, display name, roles, user id and email. Each is
 * stored under an explicit camel-case JSON key.
 */
using JalveBex.Core.Infrastructure.Feature;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SelridorRest.Teams;

[JsonObject(MemberSerialization.OptIn)]
public class TeamConversationMemberMetadata : ITeamsMetadata
{
    [JsonProperty(PropertyName = "id")]
    public string Id { get; set; }
    
    [JsonProperty(PropertyName = "displayName")]
    public string DisplayName { get; set; }

    /// <summary>
    /// Roles has no initializer, so it stays null when the key is absent.
    /// </summary>
    [JsonProperty(PropertyName = "roles")]
    public ICollection<string> Roles { get; set; }

    [JsonProperty(PropertyName = "userId")]
    public string UserId { get; set; }
    [JsonProperty(PropertyName = "email")]
    public string Email { get; set; }
}

using Newtonsoft.Json;

namespace JalveBex.Core.DTO.Users;

/// <summary>
/// Guid is nullable in C#, yet Required.Always still demands a present, non-null value, as it does
/// for email and externalSourceId.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class UserDTO
{
    /// <summary>
    /// Gets or sets the user email
    /// </summary>
    [JsonProperty(PropertyName = "email", Required = Required.Always)]
    public string Email { get; set; } = default!;

    /// <summary>
    /// Gets or sets the user guid
    /// </summary>
    [JsonProperty(PropertyName = "guid", Required = Required.Always)]
    public string? Guid { get; set; }

    /// <summary>
    /// Gets or sets the user name
    /// </summary>
    [JsonProperty(PropertyName = "name")]
    public string? Name { get; set; }

    /// <summary>
    /// Gets or sets the user identity
    /// </summary>
    [JsonProperty("externalSourceId", Required = Required.Always)]
    public string ExternalSourceId { get; set; } = default!;
}

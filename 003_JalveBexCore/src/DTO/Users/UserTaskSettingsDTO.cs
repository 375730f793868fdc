/*
 * Extends the Microsoft task settings with a user object that the JSON must always supply,
 * non-null.
 */
using JalveBex.Core.Office365.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.DTO.Users;

[JsonObject(MemberSerialization.OptIn)]
public class UserTaskSettingsDTO : MicrosoftTaskSettingsDTO
{
    [JsonProperty(PropertyName = "user", Required = Required.Always)]
    public UserDTO? User { get; set; }
}

/*
 * Extends the Microsoft task settings with a group object that the JSON must always supply,
 * non-null.
 */
using JalveBex.Core.Office365.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.DTO.Groups;

[JsonObject(MemberSerialization.OptIn)]
public class GroupTaskSettingsDTO : MicrosoftTaskSettingsDTO
{
    [JsonProperty(PropertyName = "group", Required = Required.Always)]
    public GroupDTO? Group { get; set; }
}

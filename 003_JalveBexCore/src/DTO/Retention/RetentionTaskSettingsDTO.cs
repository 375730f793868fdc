/*
 * Extends the Microsoft task settings with optional user, site, teams and group targets; none is
 * required, so any may be absent or null. Teams and Group share one group DTO type.
 */
using JalveBex.Core.DTO.Groups;
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.DTO.Users;
using JalveBex.Core.Office365.DTO;
using Newtonsoft.Json;
using GroupDTO = JalveBex.Core.DTO.Groups.GroupDTO;

namespace JalveBex.Core.DTO.Retention;

[JsonObject(MemberSerialization.OptIn)]
public class RetentionTaskSettingsDTO : MicrosoftTaskSettingsDTO
{
    [JsonProperty("user")]
    public UserDTO? User { get; set; }

    [JsonProperty("site")]
    public SiteDTO? Site { get; set; }

    [JsonProperty("teams")]
    public GroupDTO? Teams { get; set; }

    [JsonProperty("group")]
    public GroupDTO? Group { get; set; }
}

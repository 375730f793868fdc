using JalveBex.Core.DTO.Groups;
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Office365.DTO;
using Newtonsoft.Json;
using GroupDTO = JalveBex.Core.DTO.Groups.GroupDTO;

namespace JalveBex.Core.DTO.Teams;

/// <summary>
/// The JSON key "teams" maps to Team. Both keys must be present and non-null.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class TeamsTaskSettingsDTO : MicrosoftTaskSettingsDTO
{
    /// <summary>
    /// Gets or sets the group name and guid
    /// </summary>
    [JsonProperty(PropertyName = "teams", Required = Required.Always)]
    public GroupDTO? Team { get; set; }

    /// <summary>
    /// Gets or sets the site name and guid
    /// </summary>
    [JsonProperty(PropertyName = "site", Required = Required.Always)]
    public SiteDTO? Site { get; set; }
}

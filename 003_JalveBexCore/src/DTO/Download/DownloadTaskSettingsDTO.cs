/*
 * Download task settings that add the target user, site, Teams group and group to the shared
 * Microsoft task settings for Json.NET.
 */
using JalveBex.Core.DTO.Groups;
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.DTO.Users;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Office365.DTO;
using Newtonsoft.Json;
using GroupDTO = JalveBex.Core.DTO.Groups.GroupDTO;

namespace JalveBex.Core.DTO.Download
{
    [JsonObject(memberSerialization: MemberSerialization.OptIn)]
    public class DownloadTaskSettingsDTO : MicrosoftTaskSettingsDTO
    {

        [JsonProperty("user")]
        public UserDTO User { get; set; }

        [JsonProperty("site")]
        public SiteDTO Site { get; set; }

        /// <summary>
        /// Teams and Group share the aliased GroupDTO type; only the JSON key tells them apart.
        /// </summary>
        [JsonProperty("teams")]
        public GroupDTO Teams { get; set; }

        [JsonProperty("group")]
        public GroupDTO Group { get; set; }
    }
}

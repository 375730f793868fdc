/*
 * Holds a team's messaging permissions as nullable values, so null means a setting was not given
 * rather than false. Each key is the C# property name, because the attributes name none.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SelridorRest.Teams
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TeamsMessagingSettings
    {
        [JsonProperty]
        public bool? AllowUserEditMessages { get; set; }

        [JsonProperty]
        public bool? AllowUserDeleteMessages { get; set; }

        [JsonProperty]
        public bool? AllowOwnerDeleteMessages { get; set; }

        [JsonProperty]
        public bool? AllowTeamMentions { get; set; }
        
        [JsonProperty]
        public bool? AllowChannelMentions { get; set; }
    }
}

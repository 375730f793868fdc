/*
 * Holds a team's fun settings as nullable values. Under opt-in mode, bare JsonProperty attributes
 * keep each C# name as the key. The Giphy rating enum has no converter, so it is written as a
 * number.
 */
using Microsoft.Graph;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SelridorRest.Teams
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TeamsFunSettings
    {
        [JsonProperty]
        public bool? AllowGiphy { get; set; }
        
        [JsonProperty]
        public GiphyRatingType? GiphyContentRating { get; set; }
        
        [JsonProperty]
        public bool? AllowStickersAndMemes { get; set; }
        
        [JsonProperty]
        public bool? AllowCustomMemes { get; set; }
    }
}

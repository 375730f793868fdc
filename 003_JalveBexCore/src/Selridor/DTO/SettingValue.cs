/*
 * Holds one setting: its guid, the key it sets, and a value of any JSON type kept as object.
 */
using Newtonsoft.Json;
using JalveBex.Core.DTO;

namespace JalveBex.Core.Selridor.DTO
{
    public class SettingValue
    {
        [JsonProperty("guid")]
        public required string Guid { get; set; }
        [JsonProperty("key")]
        public required NameAndGuidListRecord Key { get; set; }
        [JsonProperty("value")]
        public required object Value { get; set; }
    }
}

/*
 * Pairs a setting's key reference with its string value and the value's own guid.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class SettingValue
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }
        [JsonProperty("key")]
        public NameAndGuidListRecord Key { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}

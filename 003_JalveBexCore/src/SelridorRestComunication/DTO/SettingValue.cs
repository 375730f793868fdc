/*
 * Holds one setting value as a string, together with its own guid and the name-and-guid record of
 * its key.
 */
using JalveBex.Core.DTO;

namespace JalveBex.Core.SelridorRestComunication.DTO
{
    public class SettingValue
    {
        [Newtonsoft.Json.JsonProperty("guid")]
        public string Guid { get; set; }

        [Newtonsoft.Json.JsonProperty("key")]
        public NameAndGuidListRecord Key { get; set; }

        [Newtonsoft.Json.JsonProperty("value")]
        public string Value { get; set; }
    }
}

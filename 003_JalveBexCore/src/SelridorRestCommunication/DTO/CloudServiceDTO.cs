/*
 * Maps a cloud service from JSON: its guid and name, plus its provider as a nested name-and-guid
 * record.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class CloudServiceDTO
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("provider")]
        public NameAndGuidListRecord Provider { get; set; }
    }
}

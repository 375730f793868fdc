/*
 * Maps a cloud provider from JSON: its guid, its name and the name-and-guid records of the
 * services it offers.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class CloudProviderDTO
    {
        public CloudProviderDTO()
        {
            // Starts with an empty services list so enumeration needs no null check.
            Services = new System.Collections.Generic.List<NameAndGuidListRecord>();
        }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("services")]
        public System.Collections.Generic.List<NameAndGuidListRecord> Services { get; set; }
    }
}

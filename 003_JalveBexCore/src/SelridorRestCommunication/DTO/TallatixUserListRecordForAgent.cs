/*
 * Short user entry for an agent: email, guid, name, a deleted flag and the full service record
 * rather than just its name and guid.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class TallatixUserListRecordForAgent
    {
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("guid")]
        public string Guid { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("service")]
        public ServiceListRecord Service { get; set; }
        [JsonProperty("deleted")]
        public bool Deleted { get; set; }
    }
}

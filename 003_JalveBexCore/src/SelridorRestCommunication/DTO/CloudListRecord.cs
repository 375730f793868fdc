/*
 * Maps a cloud record from JSON: its guid and tenant id, plus the provider as a nested
 * name-and-guid record.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class CloudListRecord
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("provider")]
        public NameAndGuidListRecord Provider { get; set; }

        [JsonProperty("tenantId")]
        public string TenantId { get; set; }
    }
}

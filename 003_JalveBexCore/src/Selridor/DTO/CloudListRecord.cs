/*
 * JSON record for one cloud: its guid, its provider as a name-and-guid record, and a tenant id,
 * mapped through Newtonsoft attributes.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;

namespace JalveBex.Core.Selridor.DTO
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

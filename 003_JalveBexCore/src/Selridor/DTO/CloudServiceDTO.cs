/*
 * JSON shape of one cloud service: its guid, its name, and its provider as a name-and-guid record.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;
using System;

namespace JalveBex.Core.Selridor.DTO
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

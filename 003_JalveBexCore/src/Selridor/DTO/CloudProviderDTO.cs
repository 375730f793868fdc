/*
 * JSON shape of a cloud provider: guid, name and its services as name-and-guid records.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JalveBex.Core.Selridor.DTO
{
    public class CloudProviderDTO
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("services")]
        public List<NameAndGuidListRecord> Services { get; set; }
        /// <summary>
        /// Starts Services empty, so a new instance can take services without a null check.
        /// </summary>
        public CloudProviderDTO()
        {
            Services = new List<NameAndGuidListRecord>();
        }
    }
}

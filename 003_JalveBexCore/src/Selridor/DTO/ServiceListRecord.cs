/*
 * Describes a service with its features, setting keys, config reference and version string.
 */
using System.Collections.Generic;
using JalveBex.Core.DTO;
using Newtonsoft.Json;
using CustomParameterKeyDetails = JalveBex.Core.SelridorRestCommunication.DTO.CustomParameterKeyDetails;

namespace JalveBex.Core.Selridor.DTO
{
    public class ServiceListRecord
    {
        /// <summary>
        /// Features and SettingKeys start empty; SettingKeys also has its own initialiser, so the
        /// constructor replaces that list with another empty one, and an absent field never leaves
        /// null.
        /// </summary>
        public ServiceListRecord()
        {
            Features = [];
            SettingKeys = [];
        }

        [JsonProperty("features")]
        public List<NameAndGuidListRecord> Features { get; set; }
        [JsonProperty("guid")]
        public required string Guid { get; set; }
        [JsonProperty("name")]
        public required string Name { get; set; }
        [JsonProperty("settingKeys")]
        public List<CustomParameterKeyDetails> SettingKeys { get; set; } = [];

        [JsonProperty("config")]
        public NameAndGuidListRecord Config { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }
}

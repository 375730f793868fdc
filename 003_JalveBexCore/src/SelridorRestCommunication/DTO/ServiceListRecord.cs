/*
 * Describes a service with its features, setting keys, configuration reference and version string.
 */
using System.Collections.Generic;
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class ServiceListRecord
    {
        /// <summary>
        /// Features and SettingKeys start as empty lists, so a payload without them still yields
        /// non-null collections.
        /// </summary>
        public ServiceListRecord()
        {
            Features = new List<NameAndGuidListRecord>();
            SettingKeys = new List<CustomParameterKeyDetails>();
        }
        [JsonProperty("features")]
        public List<NameAndGuidListRecord> Features { get; set; }
        [JsonProperty("guid")]
        public string Guid { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("settingKeys")]
        public List<CustomParameterKeyDetails> SettingKeys { get; set; }
        [JsonProperty("config")]
        public NameAndGuidListRecord Config { get; set; }
        [JsonProperty("version")]
        public string Version { get; set; }
    }
}

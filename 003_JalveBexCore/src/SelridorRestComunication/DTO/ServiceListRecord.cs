/*
 * Describes a service from JSON: its guid, name, version string, its features as name-and-guid
 * records, and its setting keys.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestComunication.DTO
{
    public class ServiceListRecord
    {
        /// <summary>
        /// Features and SettingKeys start empty, so an omitted key leaves an empty list rather than
        /// null.
        /// </summary>
        public ServiceListRecord()
        {
            Features = new List<NameAndGuidListRecord>();
            SettingKeys = new List<CustomParameterKeyDetails>();
        }

        [Newtonsoft.Json.JsonProperty("features")]
        public List<NameAndGuidListRecord> Features { get; set; }

        [Newtonsoft.Json.JsonProperty("guid")]
        public string Guid { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("settingKeys")]
        public List<CustomParameterKeyDetails> SettingKeys { get; set; }

        [Newtonsoft.Json.JsonProperty("version")]
        public string Version { get; set; }
    }
}

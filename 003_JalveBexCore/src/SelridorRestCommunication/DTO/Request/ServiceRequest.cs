/*
 * Body describing a service by name and version with its setting keys; SettingKeys starts as an
 * empty list, so unset keys serialize as an empty array.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    public class ServiceRequest
    {
        public ServiceRequest()
        {
            SettingKeys = new List<CustomParameterKeyRequest>();
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("settingKeys")]
        public List<CustomParameterKeyRequest> SettingKeys { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }
}

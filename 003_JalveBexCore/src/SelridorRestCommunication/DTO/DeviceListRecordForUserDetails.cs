/*
 * Maps one device entry from a user's device list from JSON.
 */
using System;
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class DeviceListRecordForUserDetails
    {
        /// <summary>
        /// DeviceOS, Platform and Status go through StringEnumConverter, so the JSON carries enum
        /// member names.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("deviceOS")]
        public DeviceOS DeviceOS { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        /// <summary>
        /// The value is kept as a raw long, and this file does no time conversion on it.
        /// </summary>
        [JsonProperty("lastBackupTime")]
        public long LastBackupTime { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("platform")]
        public Platform Platform { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("status")]
        public DeviceStatus Status { get; set; }
    }
}

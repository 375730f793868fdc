/*
 * JSON record of a device as listed inside a user's details, with identity, last backup time and
 * three enum-typed fields.
 */
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Selridor.DTO
{
    public class DeviceListRecordForUserDetails
    {
        /// <summary>
        /// StringEnumConverter reads and writes these enums by member name rather than by number,
        /// so JSON values must match the enum member names.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("deviceOS")]
        public DeviceOS DeviceOS { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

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

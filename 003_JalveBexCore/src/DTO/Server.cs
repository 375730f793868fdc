/*
 * Server connection settings. "address" and "ignoreCertificate" must be present in the JSON or
 * deserialization throws, while "retries" falls back to 5 when missing.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.DTO
{
    /// <summary>
    /// DTO for Server options
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Server
    {
        [JsonProperty(PropertyName = "address", Required = Required.Always)]
        public string Address { get; set; }

        [JsonProperty(PropertyName = "retries")]
        public byte Retries { get; set; } = 5;

        [JsonProperty(PropertyName = "ignoreCertificate", Required = Required.Always)]
        public bool IgnoreCertificate { get; set; }
    }
}

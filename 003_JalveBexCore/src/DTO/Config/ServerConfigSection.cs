/*
 * Server connection settings. The address key must appear but may be null. Retries is a byte,
 * limited to 0–255, with a default of 5.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.DTO.Config;

[JsonObject(MemberSerialization.OptIn)]
public sealed class ServerConfigSection
{
    [JsonProperty(PropertyName = "address", Required = Required.AllowNull)]
    public string Address { get; set; }

    [JsonProperty(PropertyName = "ignoreCertificate")]
    public bool IgnoreCertificate { get; set; } = true;

    [JsonProperty(PropertyName = "retries")]
    public byte Retries { get; set; } = 5;
}

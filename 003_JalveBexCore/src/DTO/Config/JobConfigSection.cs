/*
 * Job settings in which only concurrencySize comes from JSON, defaulting to 25 when the key is
 * absent. Under opt-in, Source has no JsonProperty, so only code sets it.
 */
using static JalveBex.Core.DTO.Configuration;
using Newtonsoft.Json;

namespace JalveBex.Core.DTO.Config;

[JsonObject(MemberSerialization.OptIn)]
public sealed class JobConfigSection
{
    [JsonProperty(PropertyName = "concurrencySize")]
    public int ConcurrencySize { get; set; } = 25;

    public ConfigurationSource Source { get; set; }
}

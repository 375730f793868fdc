/*
 * Holds an asset's unique id, name, server-relative URL and version for JSON. Only members marked
 * with JsonProperty are serialized.
 */
using JalveBex.Core.Infrastructure.Feature;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SelridorRest;

[JsonObject(MemberSerialization.OptIn)]
public class AssetMetadata : IMetadata
{
    [JsonProperty] public string UniqueId { get; set; }
    [JsonProperty] public string Name { get; set; }
    [JsonProperty] public string ServerRelativeUrl { get; set; }
    [JsonProperty] public string Version { get; set; }
}

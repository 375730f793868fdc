/*
 * Names an agent's configured service; guid, name and service must appear in JSON, or
 * deserialization fails.
 */
using JalveBex.Core.Selridor.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.DTO;

[JsonObject(MemberSerialization.OptIn)]
public class ServiceConfigForAgent
{
    [JsonProperty(PropertyName = "guid", Required = Required.Always)]
    public required string Guid { get; set; }

    [JsonProperty(PropertyName = "name", Required = Required.Always)]
    public required string Name { get; set; }

    [JsonProperty(PropertyName = "service", Required = Required.Always)]
    public required NameAndGuidListRecord Service { get; set; }

    /// <summary>
    /// Starts empty, so absent JSON settings leave an empty list, not null.
    /// </summary>
    [JsonProperty(PropertyName = "settings")]
    public List<SettingValue> Settings { get; set; } = [];

    public ServiceConfigForAgent() => Settings = [];
}

using Newtonsoft.Json;

namespace JalveBex.Core.DTO;

/// <summary>
/// All keys are optional. Value is typed as object, so its runtime type depends on the JSON shape
/// (a primitive or a token).
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class CustomParameterListRecord
{
    /// <summary>
    /// Gets or sets the guid
    /// </summary>
    [JsonProperty(PropertyName = "guid")]
    public string? Guid { get; set; }

    /// <summary>
    /// Gets or sets the key
    /// </summary>
    [JsonProperty(PropertyName = "key")]
    public NameAndGuidListRecord? Key { get; set; }

    /// <summary>
    /// Gets or sets the value
    /// </summary>
    [JsonProperty(PropertyName = "value")]
    public object? Value { get; set; }
}

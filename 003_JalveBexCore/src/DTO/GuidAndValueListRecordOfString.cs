using Newtonsoft.Json;

namespace JalveBex.Core.DTO;

/// <summary>
/// Both keys are required and must be non-null.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class GuidAndValueListRecordOfString
{
    /// <summary>
    /// Gets or sets the name of the item
    /// </summary>
    [JsonProperty(PropertyName = "guid", Required = Required.Always)]
    public string Guid { get; set; } = default!;

    /// <summary>
    /// Gets or sets the value of the item
    /// </summary>
    [JsonProperty(PropertyName = "value", Required = Required.Always)]
    public string Value { get; set; } = default!;
}

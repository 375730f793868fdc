/*
 * Opt-in JSON shape for one phone number; "number" must be present and non-null when
 * deserializing, and "type" is an optional category tag.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Common;

[JsonObject(MemberSerialization.OptIn)]
public class Phone
{
    public const string NumberField = "number";
    public const string TypeField = "type";

    [JsonProperty(PropertyName = NumberField, Required = Required.Always)]
    public required string Number { get; set; }

    [JsonProperty(PropertyName = TypeField)]
    public string? Type { get; set; }
}

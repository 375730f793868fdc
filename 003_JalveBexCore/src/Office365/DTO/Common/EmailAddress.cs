/*
 * Opt-in JSON shape for one email entry; "address" must be present and non-null when
 * deserializing, while "name" may be absent.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Common;

[JsonObject(MemberSerialization.OptIn)]
public class EmailAddress
{
    public const string AddressField = "address";
    public const string NameField = "name";

    [JsonProperty(PropertyName = AddressField, Required = Required.Always)]
    public required string Address { get; set; }

    [JsonProperty(PropertyName = NameField)]
    public required string Name { get; set; }
}

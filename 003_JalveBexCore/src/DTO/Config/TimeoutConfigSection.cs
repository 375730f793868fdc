/*
 * Overall and per-request timeouts. Both keys must be present in JSON, so 660 and 100 apply only
 * to instances built in code.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.DTO.Config;

[JsonObject(MemberSerialization.OptIn)]
public class TimeoutConfigSection
{
    [JsonProperty(PropertyName = "overall", Required = Required.AllowNull)]
    public int Overall { get; set; } = 660;

    [JsonProperty(PropertyName = "request", Required = Required.AllowNull)]
    public int Request { get; set; } = 100;
}

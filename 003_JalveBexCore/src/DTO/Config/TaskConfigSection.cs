/*
 * Task settings. The retries and concurrencySize keys must be present (AllowNull), so their
 * defaults of 5 matter only in code. timeoutConfig is optional and stays null when absent.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.DTO.Config;

[JsonObject(MemberSerialization.OptIn)]
public class TaskConfigSection
{
    [JsonProperty(PropertyName = "timeoutConfig")]
    public TimeoutConfigSection Timeout { get; set; }

    [JsonProperty(PropertyName = "retries", Required = Required.AllowNull)]
    public int Retries { get; set; } = 5;

    [JsonProperty(PropertyName = "concurrencySize", Required = Required.AllowNull)]
    public int ConcurrencySize { get; set; } = 5;
}

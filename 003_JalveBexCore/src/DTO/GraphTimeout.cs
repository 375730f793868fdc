/*
 * Holds two JSON-bound timeout values, defaulting to 660 (11 × 60) and 100.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.DTO;

[JsonObject(MemberSerialization.OptIn)]
public class GraphTimeout
{
    [JsonProperty("overall")] public int Overall { get; set; } = 11 * 60;

    [JsonProperty("request")] public int Request { get; set; } = 100;
}

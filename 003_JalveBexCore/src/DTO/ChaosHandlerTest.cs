/*
 * Holds an on/off flag and an integer percent level; OptOut serializes every public member.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.DTO;

[JsonObject(MemberSerialization.OptOut)]
public class ChaosHandlerTest
{
    [JsonProperty(PropertyName = "bringChaos")]
    public bool BringChaos { get; set; }

    [JsonProperty(PropertyName = "chaosPercentLevel")]
    public int ChaosPercentLevel { get; set; }
}

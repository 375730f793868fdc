/*
 * Serializable record of an item and its container that are no longer protected, with the long
 * UnprotectedAt value. A null Container or Item is left out of the JSON; the concrete subclass
 * only limits both to Graph entities.
 */
using Microsoft.Graph;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO;

[JsonObject(MemberSerialization.OptIn)]
public abstract class AbstractUnprotectedObject<TCloudContainer, TCloudItem>
{
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public TCloudContainer Container { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public TCloudItem Item { get; set; }

    [JsonProperty] public long UnprotectedAt { get; set; }
}

public class UnprotectedObject<TCloudContainer, TCloudItem>
    : AbstractUnprotectedObject<TCloudContainer, TCloudItem>
    where TCloudContainer : Entity
    where TCloudItem : Entity
{
}

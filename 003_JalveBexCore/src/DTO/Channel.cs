using Newtonsoft.Json;

namespace JalveBex.Core.DTO;

/// <summary>
/// The routingKey key must be present and non-null, or deserialization throws.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class Channel
{
    /// <summary>
    /// Gets or sets the routing key parameter identifying RabbitMQ exchange in the cluster
    /// </summary>
    [JsonProperty(PropertyName = "routingKey", Required = Required.Always)]
    public string RoutingKey { get; set; } = default!;
}

/*
 * Base for stored entities: a string key defaulting to a fresh GUID.
 */
using Newtonsoft.Json;
using System;

namespace JalveBex.Core.Data;

[JsonObject(MemberSerialization.OptIn)]
public abstract class BaseEntity
{
    [JsonProperty(PropertyName = "ID")]
    public string ID { get; set; } = Guid.NewGuid().ToString();
}

/*
 * Abstract root for stored entities, giving each a string ID that Json.NET writes under "ID".
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace JalveBex.Core.DataModel
{
    [JsonObject(memberSerialization: MemberSerialization.OptIn)]
    public abstract class BaseEntity
    {
        [JsonProperty(PropertyName = "ID")]
        public string ID { get; set; } = null!;
    }
}

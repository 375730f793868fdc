/*
 * Common fields of one batch response entry. Under opt-in only the marked members map to JSON, and
 * deserialization fails when id or status is absent because both are Required.Always.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalveBex.Core.Office365.DTO.Graph
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public abstract class BaseResponse<TKey>
    {
        [JsonProperty(PropertyName = "headers")]
        public Dictionary<string, object> Headers { get; set; }

        [JsonProperty(PropertyName = "id", Required = Required.Always)]
        public TKey Id { get; set; }

        [JsonProperty(PropertyName = "status", Required = Required.Always)]
        public int Status { get; set; }
    }
}

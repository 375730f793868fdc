/*
 * One entry of a batch request with an optional typed body, dependency ids and headers. Body,
 * dependsOn and headers are left out of the JSON when null, so a bare request carries none of
 * those keys.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalveBex.Core.Office365.DTO.Graph
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Request<TKey, TResult> : BaseRequest<TKey>
    {
        [JsonProperty(PropertyName = "body", NullValueHandling = NullValueHandling.Ignore)]
        public TResult Body { get; set; }

        [JsonProperty(PropertyName = "dependsOn", NullValueHandling = NullValueHandling.Ignore)]
        public IEnumerable<string> DependsOn { get; set; }

        [JsonProperty(PropertyName = "headers", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Headers { get; set; }
    }
}

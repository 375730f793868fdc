/*
 * Generic JSON pair of a guid and a value whose type is the type parameter value.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    public class GuidAndValueListRecord<value>
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }
        [JsonProperty("value")]
        public value Value { get; set; }
    }
}

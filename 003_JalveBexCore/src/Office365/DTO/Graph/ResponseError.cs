/*
 * Body shape for failed batch entries, holding the JSON "error" object.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Graph
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ResponseError<TKey>
    {
        [JsonProperty(PropertyName = "error")]
        public Error Error { get; set; }
    }
}

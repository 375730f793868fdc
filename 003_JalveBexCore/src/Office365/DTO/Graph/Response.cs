/*
 * One entry of a batch response, with a typed body and an optional nextLink for paged results.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Graph
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Response<TKey, TResult> : BaseResponse<TKey>
    {
        [JsonProperty(PropertyName = "body")]
        public TResult Body { get; set; }

        [JsonProperty(PropertyName = "nextLink")]
        public string NextLink { get; set; }
    }
}

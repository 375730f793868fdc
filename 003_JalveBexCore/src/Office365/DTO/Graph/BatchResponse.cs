/*
 * Result of one batch call, split into entries that converted to the expected body type and
 * entries converted to the error shape. Errors never maps to JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
namespace JalveBex.Core.Office365.DTO.Graph
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class BatchResponse<TKey, TResult>
    {
        [JsonIgnore]
        public IList<Response<TKey, ResponseError<TKey>>> Errors { get; set; }

        /// <summary>
        /// Represents the list of responses.
        /// </summary>
        [JsonProperty(PropertyName = "responses")]
        public IList<Response<TKey, TResult>> Responses { get; set; }
    }
}

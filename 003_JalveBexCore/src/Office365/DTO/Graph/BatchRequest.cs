/*
 * Payload type with a required "requests" array of Request entries; because it is Required.Always,
 * Newtonsoft serialization fails on a null Requests list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalveBex.Core.Office365.DTO.Graph
{
    /// <summary>
    /// Graph batch request
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class BatchRequest<TKey, TType>
    {
        [JsonProperty(PropertyName = "requests", Required = Required.Always)]
        public ICollection<Request<TKey, TType>> Requests { get; set; }
    }
}

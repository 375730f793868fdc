/*
 * Reads the date and request-id from an error's inner details. Opt-in mode maps only these two
 * members.
 */
using System;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Graph
{
    [JsonObject(MemberSerialization.OptIn)]
    public class InnerError
    {
        [JsonProperty(PropertyName = "date")]
        public DateTime Date { get; set; }

        [JsonProperty(PropertyName = "request-id")]
        public string RequestId { get; set; }
    }
}

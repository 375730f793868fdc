/*
 * Pairs a guid with a value whose type is the generic parameter named value, serialized as "guid"
 * and "value".
 */
using System;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    public class GuidAndValueListRecord<value>
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("value")]
        public value Value { get; set; }
    }
}

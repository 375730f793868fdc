/*
 * Paging request body: limit and offset pick a slice of the results, with an optional user guid.
 */
using Newtonsoft.Json;

#nullable enable

namespace JalveBex.Core.Selridor.DTO.Request
{
    public class SelridorListRequest
    {
        [JsonProperty("limit")]
        public int Limit { get; set; }

        [JsonProperty("mySelridorUserGuid")]
        public string? MySelridorUserGuid { get; set; }

        [JsonProperty("offset")]
        public int Offset { get; set; }
    }
}

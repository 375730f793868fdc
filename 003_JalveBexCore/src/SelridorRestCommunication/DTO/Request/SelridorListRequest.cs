/*
 * Paging fields for list calls; limit and offset go out unchecked, and one left unset is sent as
 * 0.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
	public class SelridorListRequest
	{
		[JsonProperty("limit")]
		public int Limit { get; set; }

        [JsonProperty("mySelridorUserGuid")]
        public string MySelridorUserGuid { get; set; }

        [JsonProperty("offset")]
		public int Offset { get; set; }
    }
}

/*
 * Body updating a name and an external source id, both set by the constructor, which Newtonsoft
 * also uses on read by parameter name.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
	public class NameAndExternalIDUpdateRequest
	{
		public NameAndExternalIDUpdateRequest(string externalSourceID, string name)
		{
			ExternalSourceID = externalSourceID;
			Name = name;
		}

		[JsonProperty("externalSourceId")]
		public string ExternalSourceID { get; set; }
		[JsonProperty("name")]
		public string Name { get; set; }
	}
}

/*
 * Links a service config record to whether it is allowed.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
	public class UserServiceConfigDetails
	{
		[JsonProperty("allowed")]
		public bool Allowed { get; set; }

        [JsonProperty("serviceConfig")]
        public NameAndGuidListRecord ServiceConfig { get; set; }
    }
}

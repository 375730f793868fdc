/*
 * Body telling the server which operation to apply to a service config; both values are given to
 * the constructor.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
	public class ServiceConfigSynchronizationRequest
	{
		public ServiceConfigSynchronizationRequest(NameAndGuidListRecord serviceConfig, ServiceSynchronizationOperation operation)
		{
			Operation = operation;
			ServiceConfig = serviceConfig;
		}

		/// <summary>
		/// The operation is written as its enum member name, not its number.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		[JsonProperty("operation")]
		public ServiceSynchronizationOperation Operation { get; set; }

        [JsonProperty("serviceConfig")]
        public NameAndGuidListRecord ServiceConfig { get; set; }
    }
}

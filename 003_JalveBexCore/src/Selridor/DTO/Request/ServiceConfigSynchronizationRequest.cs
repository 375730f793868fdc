/*
 * Names a service configuration and the synchronization operation to apply to it; both are set in
 * the constructor.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Selridor.DTO.Request
{
    public class ServiceConfigSynchronizationRequest
    {
        public ServiceConfigSynchronizationRequest(NameAndGuidListRecord serviceConfig,
            ServiceSynchronizationOperation operation)
        {
            Operation = operation;
            ServiceConfig = serviceConfig;
        }

        /// <summary>
        /// StringEnumConverter sends the operation as its enum member name rather than its integer
        /// value.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("operation")]
        public ServiceSynchronizationOperation Operation { get; set; }

        [JsonProperty("serviceConfig")]
        public NameAndGuidListRecord ServiceConfig { get; set; }
    }
}

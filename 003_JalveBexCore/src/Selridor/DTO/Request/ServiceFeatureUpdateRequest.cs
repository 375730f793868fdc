using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    /// <summary>
    ///     Defines the data fields that are defined in Selridor's REST API. The purpose is for the
    ///     <u>JALVEBEX</u> to be able to instruct Selridor of any special features the JALVEBEX
    ///     supports relevant to the archival service being controled and to specify the service's
    ///     configuration settings.
    /// </summary>
    public class ServiceFeatureUpdateRequest
    {
        /// <summary>
        /// Same empty-list start as ServiceFeatureRequest; this variant carries no Service.
        /// </summary>
        [JsonProperty("requestParameterKeys")]
        public List<CustomParameterKeyRequest> RequestParameterKeys { get; set; } = [];
        /// <summary>Instantiate a service features record</summary>
        public ServiceFeatureUpdateRequest()
        {
            RequestParameterKeys = [];
        }

        /// <summary>
        ///     The name of the service feature. Should match one of the names Selridor expects like, for
        ///     example:
        ///     <em>File System</em> or <em>Exchange Online</em>.
        /// </summary>
        [JsonProperty("name")]
        public required string Name { get; set; }

        /// <summary>
        ///     True if the service feature requires special REQUEST parameters. If true the REQUEST
        ///     PARAMETERS are defined in elements described by <see cref="RequestParameterKeys" />.
        /// </summary>
        [JsonProperty("requiresRequestParameters")]
        public bool RequiresRequestParameters { get; set; }
    }
}

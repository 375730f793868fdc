using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    /// <summary>
    ///     Defines the data fields that are defined in Selridor's REST API. The purpose is for the
    ///     <u>JALVEBEX</u> to be able to instruct Selridor of any special features the JALVEBEX
    ///     supports relevant to the archival service being controled and to specify the service's
    ///     configuration settings.
    /// </summary>
    /// <seealso cref="ServiceFeatureRequest" />
    public class ServiceRequest
    {
        /// <summary>Instantiate a service record</summary>
        public ServiceRequest()
        {
            // Ensures settingKeys is an empty array rather than null when none are added.
            SettingKeys = [];
        }

        /// <summary>
        ///     The name of the service. Should match one of the names Selridor expects.
        /// </summary>
        [JsonProperty("name")]
        public required string Name { get; set; }

        /// <summary>
        ///     List of dynamically defined Service Setting keys and expected value types. Literally the
        ///     elements across all possible XBP7 configuration parameters
        /// </summary>
        [JsonProperty("settingKeys")]
        public List<CustomParameterKeyRequest> SettingKeys { get; set; }

        /// <summary>
        ///     The version of the service. Should match one of the exact versions expected like, for
        ///     example:
        ///     <b>13.0.0.0</b>
        /// </summary>
        [JsonProperty("version")]
        public required string Version { get; set; }
    }
}

/*
 * Task settings received as JSON; "organization" is required and must be non-null, while the other
 * keys are optional and stay null when absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;


namespace JalveBex.Core.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TaskSettingsDTO
    {
        /// <summary>
        /// Starts OptionalProperties as an empty dictionary so it is non-null when the key is
        /// missing; an explicit null in the JSON still replaces it.
        /// </summary>
        public TaskSettingsDTO()
        {
            OptionalProperties = new Dictionary<string, string>();
        }

        [JsonProperty(PropertyName = "optionalProperties")]
        public Dictionary<string, string> OptionalProperties { get; set; }


        [JsonProperty(PropertyName ="organization", Required = Required.Always)]
        public NameAndGuidListRecord Organization { get; set; }


        [JsonProperty(PropertyName = "serviceFeature")]
        public NameAndGuidListRecord ServiceFeature { get; set; }

        [JsonProperty(PropertyName = "serviceConfig")]
        public ServiceConfigForAgent ServiceConfig { get; set; }

        [JsonProperty(PropertyName = "featureContainerGuid")]
        public string FeatureContainerGuid { get; set; }
    }
}

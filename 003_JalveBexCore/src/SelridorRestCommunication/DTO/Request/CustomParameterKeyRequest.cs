/*
 * Opt-in JSON body defining a custom parameter key: its name, display text, weight, secret flag,
 * constraints and a default value held in the inherited Value.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    [JsonObject(MemberSerialization.OptIn)]
    public class CustomParameterKeyRequest : TypeAndValueObject
    {
        public CustomParameterKeyRequest()
        {
            // Starting with an empty list means an unfilled request sends [] instead of null.
            Constraints = new List<ConstraintDetails>();
        }

        [JsonProperty(PropertyName = "constraints")]
        public List<ConstraintDetails> Constraints { get; set; }

        /// <summary>
        /// Alias of the base Value, so a serialized request carries the same object under both
        /// "value" and "defaultValue"; on read, whichever key comes last wins.
        /// </summary>
        [JsonProperty(PropertyName = "defaultValue")]
        public object DefaultValue
        {
            get { return Value; }
            set { Value = value; }
        }

        [JsonProperty(PropertyName = "displayName")]
        public string DisplayName { get; set; }

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        [JsonProperty(PropertyName = "weight")]
        public int Weight { get; set; }

        [JsonProperty(PropertyName = "name", Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "secret", Required = Required.Always)]
        public bool Secret { get; set; }
    }
}

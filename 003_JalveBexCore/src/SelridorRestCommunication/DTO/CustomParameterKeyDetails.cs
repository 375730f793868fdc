using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class CustomParameterKeyDetails : TypeAndValueObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CustomParameterKeyDetails"/> class.
        /// </summary>
        public CustomParameterKeyDetails()
        {
            Constraints = new List<ConstraintDetails>();
        }

        [JsonProperty("constraints")]
        public List<ConstraintDetails> Constraints { get; set; }

        /// <summary>
        /// Another name for the inherited Value, so JSON "defaultValue" and Value always hold the
        /// same data.
        /// </summary>
        [JsonProperty("defaultValue")]
        public object DefaultValue
        {
            get
            {
                return Value;
            }
            set
            {
                Value = value;
            }
        }

        /// <summary>
        /// Gets or sets the string uuid identifying the custom parameter
        /// </summary>
        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Marks whether the parameter holds secret data.
        /// </summary>
        [JsonProperty("secret")]
        public bool Secret { get; set; }
    }
}

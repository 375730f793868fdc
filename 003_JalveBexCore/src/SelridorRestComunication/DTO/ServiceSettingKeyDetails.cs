/*
 * Describes a service setting key from JSON on top of TypeAndValueObject. The inherited Value and
 * ValueType receive the defaultValue and type keys through the two alias properties here.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.SelridorRestComunication.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestComunication.DTO
{
    public class ServiceSettingKeyDetails : TypeAndValueObject
    {
        public ServiceSettingKeyDetails()
        {
            Constraints = new List<ConstraintDetails>();
        }

        [JsonProperty("constraints")]
        public List<ConstraintDetails> Constraints { get; set; }

        [JsonProperty("defaultValue")]
        public object DefaultValue 
        {
            get => Value;
            set => Value = value;
        }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// StringEnumConverter reads and writes the enum as its name string rather than as a
        /// number.
        /// </summary>
        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public SelridorValueType Type 
        {
            get => ValueType;
            set => ValueType = value;
        }
    }
}

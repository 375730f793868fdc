/*
 * Describes one setting key of a service, with a guid, name, constraints, default value and value
 * type. DefaultValue and Type have no storage of their own: they read and write the inherited
 * Value and ValueType, so the JSON defaultValue and type land in the base object.
 */
using System.Collections.Generic;
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.SelridorRestCommunication.DTO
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
            get
            {
                return Value;
            }
            set
            {
                Value = value;
            }
        }
        [JsonProperty("guid")]
        public string Guid { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        /// <summary>
        /// Written and read as the enum member's name rather than its number.
        /// </summary>
        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public SelridorValueType Type
        {
            get
            {
                return ValueType;
            }
            set
            {
                ValueType = value;
            }
        }
    }
}

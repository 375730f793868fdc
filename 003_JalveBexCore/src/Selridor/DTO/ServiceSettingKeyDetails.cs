/*
 * JSON description of one setting key of a service, with its constraints. DefaultValue and Type
 * are aliases that read and write the inherited Value and ValueType of TypeAndValueObject, so JSON
 * defaultValue and type end up in the base-class fields.
 */
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using ConstraintDetails = JalveBex.Core.SelridorRestCommunication.DTO.ConstraintDetails;

namespace JalveBex.Core.Selridor.DTO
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
        /// Read and written by enum member name.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("type")]
        public SelridorValueType Type
        {
            get => ValueType;
            set => ValueType = value;
        }
    }
}

/*
 * A value and its value type, inherited from TypeAndValueObject, tagged with a ConstraintType that
 * is written as its member name.
 */
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    public class ConstraintRequest : TypeAndValueObject
    {
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("type")]
        public ConstraintType Type { get; set; }
    }
}

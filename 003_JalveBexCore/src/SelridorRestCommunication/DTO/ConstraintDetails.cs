using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    /// <summary>
    /// Class representation for the structure of the ConstraintDetails resource.
    /// </summary>
    public class ConstraintDetails : TypeAndValueObject
    {
        /// <summary>
        /// Type and value come from the base class; the type is written as its enum name.
        /// </summary>
        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("type")]
        public ConstraintType Type { get; set; }
    }
}

/*
 * Adds a constraint type to the inherited base object; StringEnumConverter writes the type as its
 * enum member name, not its number.
 */
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Selridor.DTO.Request
{
    /// <exclude />
    public class ConstraintRequest : TypeAndValueObject
    {
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("type")]
        public ConstraintType Type { get; set; }
    }
}

/*
 * Describes one custom parameter key for the Selridor API: its constraints, display name,
 * description, ordering weight, name and secret flag. Under OptIn only the properties marked with
 * JsonProperty are serialized.
 */
using Newtonsoft.Json;
using ConstraintDetails = JalveBex.Core.SelridorRestCommunication.DTO.ConstraintDetails;

namespace JalveBex.Core.Selridor.DTO.Request
{
    /// <summary>
    ///     Defines the data fields that are defined in Selridor's REST API.
    /// </summary>
    /// <seealso cref="TypeAndValueObject" />
    [JsonObject(MemberSerialization.OptIn)]
    public class CustomParameterKeyRequest : TypeAndValueObject
    {
        public CustomParameterKeyRequest()
        {
            // Starts with an empty list so callers can add constraints without a null check, and a
            // fresh instance sends an empty array rather than null.
            Constraints = new List<ConstraintDetails>();
        }

        [JsonProperty(PropertyName = "constraints")]
        public List<ConstraintDetails> Constraints { get; set; }

        /// <summary>
        /// defaultValue has no storage of its own: it reads and writes the inherited Value, so
        /// setting either one changes both.
        /// </summary>
        [JsonProperty(PropertyName = "defaultValue")]
        public object? DefaultValue
        {
            get => Value;
            set => Value = value;
        }

        [JsonProperty(PropertyName = "displayName")]
        public string? DisplayName { get; set; }

        [JsonProperty(PropertyName = "description")]
        public string? Description { get; set; }

        [JsonProperty(PropertyName = "weight")]
        public int Weight { get; set; }

        /// <summary>
        /// Required.Always makes Json.NET throw when serializing or deserializing this object if
        /// Name is null.
        /// </summary>
        [JsonProperty(PropertyName = "name", Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "secret", Required = Required.Always)]
        public bool Secret { get; set; }
    }
}

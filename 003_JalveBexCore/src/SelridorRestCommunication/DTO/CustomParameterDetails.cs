/*
 * Maps a custom parameter from JSON: its guid, its key definition, and a value that may be a
 * single value or an array.
 */
using JalveBex.Core.Infrastructure.JsonConverters;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    /// <summary>
    /// Newtonsoft.Json hands this type to CustomParameterDetailsConverter instead of using its
    /// default object handling.
    /// </summary>
    [JsonConverter(typeof(CustomParameterDetailsConverter))]
    public class CustomParameterDetails
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("key")]
        public CustomParameterKeyDetails Key { get; set; }

        /// <summary>
        /// Can either be an array or a value.
        /// </summary>
        [JsonProperty("value")]
        public object Value { get; set; }
    }
}

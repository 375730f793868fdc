using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO
{
    /// <summary>
    /// Must use Newtonsoft.Json to serialize/deserialize this class. Used to force OK for deserializing non-existing message bodies in responses with status code OK .. or Accepted. (.deserialize ignores the message body)
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ValueDTO<T>
    {
        /// <summary>
        /// Wrapping the payload under "value" lets an empty OK or Accepted body still deserialize.
        /// </summary>
        [JsonProperty("value")]
        public required T Value { get; set; }
    }
}

using Newtonsoft.Json;

namespace JalveBex.Core.DTO
{
    /// <summary>
    /// DTO used for set Task concurrencySize
    /// </summary>
    [JsonObject( MemberSerialization.OptOut)]
    public class TaskJob
    {
        /// <summary>
        /// Byte, so the allowed range is 0–255.
        /// </summary>
        [JsonProperty(PropertyName = "concurrencySize")]
        public byte ConcurrencySize { get; set; }
    }
}

using JalveBex.Core.Cloud.Models;
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request.Teams
{
    /// <summary>
    /// Opt-out serialization: all public properties, including future ones, are sent.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class TeamsRequest
    {
        /// <summary>
        /// External source id of teams entities.
        /// </summary>
        [JsonProperty("guid")]
        public required string Guid { get; set; }

        /// <summary>
        ///     Dynamic metadata field of teams entities.
        /// </summary>
        [JsonProperty("metadata")]
        public string? Metadata { get; set; }
    }
}

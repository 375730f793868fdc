using JalveBex.Core.Cloud.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Selridor.DTO.Request
{
    /// <summary>
    /// Opt-in serialization: only members with JsonProperty are sent.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class DeleteSessionRequest
    {
        /// <summary>
        /// Identifies one deleted session together with the service provider configuration it
        /// belongs to.
        /// </summary>
        public class SucessfullyDeletedValue
        {
            /// <summary>
            ///     The redis delete ProtectedObject SessionIdentifier that is to be reported. Object is
            ///     expected to be guid and name according to the specifications on the Selridor/JSON RESTful
            ///     API.
            /// </summary>
            [JsonProperty("sessionGuid")]
            public string? SessionGuid { get; set; }

            [JsonProperty("spConfigGuid")]
            public string? SpConfigGuid { get; set; }
        }

        /// <summary>
        /// Sent as the ProtectedEntityType name.
        /// </summary>
        [JsonProperty("protectedEntityType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ProtectedEntityType ProtectedEntity { get; set; }

        /// <summary>
        ///     GUID of the Node or SPConfiguration within which the ProtectedObjects exist (or did exist)
        /// </summary>
        [JsonProperty("protectedEntityGuid")]
        public string? ProtectedEntityGuid { get; set; }

        /// <summary>
        ///     A collection of <see cref="SucessfullyDeletedValue" />'s that were successfully deleted
        ///     in the most recent delete ProtectedObjectSet.
        /// </summary>
        [JsonProperty("successfullyDeleted")]
        public SucessfullyDeletedValue? SucessfullyDeleted { get; set; }

        /// <summary>
        ///     States whether another batch of ProtectedObjectsRequest should be sent
        /// </summary>
        [JsonProperty("sendNext")]
        public bool SendNext { get; set; }
    }
}

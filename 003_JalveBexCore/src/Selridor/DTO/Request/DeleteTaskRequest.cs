/*
 * Reports one batch of deleted protected objects, with their versions, for a protected entity,
 * plus whether another batch should follow.
 */
using Newtonsoft.Json;
using DeleteTaskProtectedObjectWithVersion = JalveBex.Core.SelridorRestCommunication.DTO.DeleteTaskProtectedObjectWithVersion;

namespace JalveBex.Core.Selridor.DTO.Request
{
    [JsonObject(MemberSerialization.OptIn)]
    public class DeleteTaskRequest
    {
        [JsonProperty("sendNext")]
        public bool SendNext { get; set; }

        [JsonProperty("protectedEntityGuid")]
        public string? ProtectedEntityGuid { get; set; }

        [JsonProperty("protectedEntityType")]
        public string? ProtectedEntityType { get; set; }

        /// <summary>
        /// Defaults to an empty list, so a batch with no deletions serializes as an empty array
        /// rather than null.
        /// </summary>
        [JsonProperty("successfullyDeleted")]
        public List<DeleteTaskProtectedObjectWithVersion> SuccessfullyDeleted { get; set; } = [];
    }
}

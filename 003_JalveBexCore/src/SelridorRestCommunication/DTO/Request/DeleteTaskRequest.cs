/*
 * Opt-in JSON body listing the protected objects, with their versions, that were deleted for a
 * protected entity, which is named by guid and type string, plus a sendNext flag.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    [JsonObject(MemberSerialization.OptIn)]
    public class DeleteTaskRequest
    {
        [JsonProperty("successfullyDeleted")]
        public List<DeleteTaskProtectedObjectWithVersion> SuccessfullyDeleted { get; set; }

        [JsonProperty("sendNext")]
        public bool SendNext { get; set; }

        [JsonProperty("protectedEntityGuid")]
        public string ProtectedEntityGuid { get; set; }

        [JsonProperty("protectedEntityType")]
        public string ProtectedEntityType { get; set; }
    }
}

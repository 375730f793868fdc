/*
 * Opt-in response naming a protected entity by guid and type string, and listing its protected
 * objects with versions under the "poGuids" key.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public class DeleteTaskResponse
    {
        [JsonProperty("poGuids")]
        public List<DeleteTaskProtectedObjectWithVersion> ProtectedObjectGuids { get; set; }

        [JsonProperty("protectedEntityGuid")]
        public string ProtectedEntityGuid { get; set; }

        [JsonProperty("protectedEntityType")]
        public string ProtectedEntityType { get; set; }
    }
}

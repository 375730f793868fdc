/*
 * Deserializes a delete task: the protected objects listed with their versions under poGuids, and
 * the guid and type of the entity they come under.
 */
using System.Collections.Generic;
using JalveBex.Core.Cloud.Models;
using Newtonsoft.Json;
using DeleteTaskProtectedObjectWithVersion = JalveBex.Core.SelridorRestCommunication.DTO.DeleteTaskProtectedObjectWithVersion;

namespace JalveBex.Core.Selridor.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public class DeleteTaskResponse
    {
        [JsonProperty("poGuids")]
        public List<DeleteTaskProtectedObjectWithVersion> ProtectedObjectGuids { get; set; }
        [JsonProperty("protectedEntityGuid")]
        public string ProtectedEntityGuid { get; set; }
        /// <summary>
        /// Nullable, so a missing protectedEntityType reads as null instead of the enum's first
        /// value.
        /// </summary>
        [JsonProperty("protectedEntityType")]
        public ProtectedEntityType? ProtectedEntityType { get; set; }
    }
}

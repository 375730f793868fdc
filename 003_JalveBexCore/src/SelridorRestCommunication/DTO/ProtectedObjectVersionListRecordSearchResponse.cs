/*
 * Search-result variant of a version list entry: four optional fields, all nullable and none
 * required, so any subset of them may appear in the payload.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectVersionListRecordSearchResponse
    {
        [JsonProperty(PropertyName = "creationDate")]
        public long? CreationDate { get; set; }
        [JsonProperty(PropertyName = "deletionDate")]
        public long? DeletionDate { get; set; }
        [JsonProperty(PropertyName = "guid")]
        public string Guid { get; set; }
        [JsonProperty(PropertyName = "lastWriteDate")]
        public long? LastWriteDate { get; set; }
    }
}

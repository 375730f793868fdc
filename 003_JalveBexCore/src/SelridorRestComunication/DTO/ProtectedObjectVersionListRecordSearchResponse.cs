/*
 * Holds the dates and guid of a version found by search. Every field is optional and nullable, so
 * missing keys read as null.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestComunication.DTO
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

/*
 * Search-result record for one protected object version; opt-in serialization maps only the four
 * attributed properties.
 */
using System;
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectVersionListRecordSearchResponse
    {
        /// <summary>
        /// The dates are nullable, so one that is absent from the JSON stays null.
        /// </summary>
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

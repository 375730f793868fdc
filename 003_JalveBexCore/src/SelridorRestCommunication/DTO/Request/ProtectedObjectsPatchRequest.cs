/*
 * Partial update body for a protected object. Every property is nullable and ignored when null, so
 * the JSON holds only the fields the caller sets; a new instance serializes as an empty object.
 */
using JalveBex.Core.DTO;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ProtectedObjectsPatchRequest
    {       

        /// <summary>
        /// Nullable so that an explicit false is sent, while leaving it null omits the key.
        /// </summary>
        [JsonProperty(PropertyName = "deleted", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Deleted { get; set; }
        /// <summary>
        /// ExternalSourceId and NewExternalSourceId are separate keys; setting one never fills the
        /// other.
        /// </summary>
        [JsonProperty(PropertyName = "externalSourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string ExternalSourceId { get; set; }
        [JsonProperty(PropertyName = "newExternalSourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string NewExternalSourceId { get; set; }
        /// <summary>
        /// Like Deleted, nullable so false can be sent explicitly.
        /// </summary>
        [JsonProperty(PropertyName = "hidden", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Hidden { get; set; }
        /// <summary>
        /// Name - nazwa (folderu) obiektu
        /// </summary>
        [JsonProperty(PropertyName = "name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }
        /// <summary>
        /// Parent - guid folderu w którym znajduje się object
        /// </summary>
        [JsonProperty(PropertyName = "parent", NullValueHandling = NullValueHandling.Ignore)]
        public string Parent { get; set; }
        /// <summary>
        /// Tags - tagi
        /// </summary>
        [JsonProperty(PropertyName = "tags", NullValueHandling = NullValueHandling.Ignore)]
        public List<NameAndGuidListRecord> Tags { get; set; }
        /// <summary>
        /// LastWriteTime - zakres daty samodzielnie ustawiany przez agenta
        /// </summary>
        [JsonProperty(PropertyName = "lastWriteTime", NullValueHandling = NullValueHandling.Ignore)]
        public long? LastWriteTime { get; set; }      

        /// <summary>
        /// Serialized as a nested JSON object; an empty dictionary is still sent as {}, and only
        /// null omits the key.
        /// </summary>
        [JsonProperty(PropertyName = "metadata", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object> Metadata { get; set; }
        
    }
}

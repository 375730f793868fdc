/*
 * Read-only record of a group: the private setters leave deserialization as the only way to fill
 * it, and guid, externalSourceId and displayName must be present or deserialization throws.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class Microsoft365GroupResponse
    {
        [JsonProperty("guid", Required = Required.Always)]
        public string Guid { get; private set; }

        /// <summary>
        /// GroupId is read from the externalSourceId field.
        /// </summary>
        [JsonProperty("externalSourceId", Required = Required.Always)]
        public string GroupId { get; private set; }
        
        [JsonProperty("displayName", Required = Required.Always)]
        public string DisplayName { get; private set; }

        [JsonProperty("service")] 
        public ServiceListRecord Service { get; private set; }
        
        [JsonProperty("deleted")]
        public bool Deleted { get; private set; }
    }
}

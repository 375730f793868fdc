/*
 * Generic wrapper that sends any metadata type under one metadata key.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    public class MetadataChangeRequest<metadataType>
    {
        [JsonProperty("metadata")]
        public metadataType? Metadata { get; set; }
    }
}

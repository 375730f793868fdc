/*
 * Wraps metadata of any type under a single "metadata" key.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    public class MetadataChangeRequest<metadataType>
    {
        [JsonProperty("metadata")]
        public metadataType Metadata { get; set; }
    }
}

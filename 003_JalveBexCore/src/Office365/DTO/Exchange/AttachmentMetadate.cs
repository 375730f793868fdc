/*
 * Maps an attachment's JSON name and size. The required modifier means every object initializer
 * must set Name.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class AttachmentMetadate
    {
        [JsonProperty("name")]
        public required string Name { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }
    }
}

/*
 * Maps a progress JSON payload with a value, a type and a nested details object holding counters.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class ProgressDTO
    {
        [JsonProperty("value")]
        public long Value { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("details")]
        public ProgressDetails ProgressDetails { get; set; }

    }
}

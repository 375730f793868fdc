/*
 * Response that carries the protected object guid, which the API returns under the key poGuid.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Response.Node
{
    [JsonObject(MemberSerialization.OptIn)]
    public class DirMetadataResponse
    {
        [JsonProperty("poGuid")]
        public string? ProtectedObjectGuid { get; set; }
    }
}

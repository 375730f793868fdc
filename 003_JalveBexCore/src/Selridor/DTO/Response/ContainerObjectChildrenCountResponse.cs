/*
 * Reads directory and file counts from dirsCount and filesCount; a missing field leaves its count
 * at 0.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ContainerObjectChildrenCountResponse
    {
        [JsonProperty("dirsCount")]
        public int DirectoryCount { get; set; }

        [JsonProperty("filesCount")]
        public int ObjectsCount { get; set; }
    }
}

/*
 * Request body for a rename, carrying the new name and the parent as a name-and-guid record.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    public class RenameRequest
    {
        public RenameRequest(string? newName, string? parentGuid, string? parentName)
        {
            Name = newName;
            // Builds the parent record from the separate guid and name arguments, so Parent is
            // never null right after construction.
            Parent = new NameAndGuidListRecord { Name = parentName, Guid = parentGuid };
        }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("parent")]
        public NameAndGuidListRecord Parent { get; set; }
    }
}

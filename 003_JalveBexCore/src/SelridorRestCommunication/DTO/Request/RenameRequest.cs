/*
 * Rename or move body: the constructor wraps the parent guid and name into a record, serialized as
 * a nested object under "parent".
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    public class RenameRequest
    {
        [JsonProperty("name")] public string Name { get; set; }

        [JsonProperty("parent")] public NameAndGuidListRecord Parent { get; set; }

        public RenameRequest(string newName, string parentGuid, string parentName)
        {
            Name = newName;
            Parent = new NameAndGuidListRecord {Name = parentName, Guid = parentGuid};
        }
    }
}

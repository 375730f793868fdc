/*
 * JSON body for creating a folder: a name plus an empty Folder object, whose presence under
 * "folder" marks the new item as a folder.
 */
using Microsoft.Graph;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO
{
    public class NewFolderRequest
    {
        public NewFolderRequest(string name)
        {
            Name = name;
            Folder = new Folder
            {
            };
        }
        [JsonProperty("folder")]
        public Folder Folder { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}

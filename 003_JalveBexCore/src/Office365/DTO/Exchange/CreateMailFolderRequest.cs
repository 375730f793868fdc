/*
 * Request body for creating a mail folder; it serializes only the given name, under the
 * displayName key.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class CreateMailFolderRequest
    {
        public CreateMailFolderRequest(string displayName)
        {
            DisplayName = displayName;
        }
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
    }
}

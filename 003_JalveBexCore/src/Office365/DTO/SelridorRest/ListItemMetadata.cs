/*
 * Holds only a list item's title, under the JSON key title.
 */
using JalveBex.Core.Infrastructure.Feature;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SelridorRest;

public class ListItemMetadata : IMetadata
{
    [JsonProperty("title")] public string Title { get; set; }
}

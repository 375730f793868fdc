/*
 * Generic holder for a JSON body whose items sit under a "value" key; the list starts empty.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO;

public class GraphList<T> where T : new()
{
    public GraphList()
    {
        Value = new List<T>();
    }

    [JsonProperty("value")] public List<T> Value { get; set; }
}

/*
 * Search result for one protected object version: its guid plus creation, deletion and last-write
 * times. Each value is nullable and stays null when the key is absent.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Response;

[JsonObject(MemberSerialization.OptIn)]
public class ProtectedObjectVersionListRecordSearchResponse
{
    [JsonProperty(PropertyName = "creationDate")]
    public long? CreationDate { get; set; }

    [JsonProperty(PropertyName = "deletionDate")]
    public long? DeletionDate { get; set; }

    [JsonProperty(PropertyName = "guid")]
    public string? Guid { get; set; }

    [JsonProperty(PropertyName = "lastWriteDate")]
    public long? LastWriteDate { get; set; }
}

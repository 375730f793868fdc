/*
 * Models SharePoint navigation as a version, a shared-use flag and two optional trees of nodes,
 * quick launch and top bar. Each node may hold child nodes of the same type, so the structure can
 * nest to any depth.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SharePoint;

[JsonObject(MemberSerialization.OptIn)]
public class NavigationMetadata
{
    [JsonProperty] public string Version { get; set; }

    [JsonProperty] public List<NavigationNodeMetadata>? QuickLaunch { get; set; }

    [JsonProperty] public List<NavigationNodeMetadata>? TopNavigationBar { get; set; }

    [JsonProperty] public bool UseShared { get; set; }
}

[JsonObject(MemberSerialization.OptIn)]
public class NavigationNodeMetadata
{
    [JsonProperty] public string AudienceIds { get; set; }
    [JsonProperty] public long Id { get; set; }
    [JsonProperty] public bool IsDocLib { get; set; }
    [JsonProperty] public bool IsExternal { get; set; }
    [JsonProperty] public bool IsVisible { get; set; }
    [JsonProperty] public string ListTemplateType { get; set; }
    [JsonProperty] public string Title { get; set; }
    [JsonProperty] public string Url { get; set; }
    [JsonProperty("Children")] public ICollection<NavigationNodeMetadata> Children { get; set; }
    /// <summary>
    /// This is not serialized because it lacks JsonProperty under opt-in. It is false when Children
    /// is null or empty.
    /// </summary>
    public bool HasChildren => Children is { Count: > 0 };
}

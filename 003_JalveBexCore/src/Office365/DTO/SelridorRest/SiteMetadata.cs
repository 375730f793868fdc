/*
 * Defines navigation metadata as a version id, a sharing flag and two lists of navigation items,
 * quick launch and top bar. Each item records its id, title, URL, visibility, external and
 * document-library flags, and list template type. Children and audience ids are held as plain
 * strings.
 */
using JalveBex.Core.Infrastructure.Feature;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SelridorRest;

[JsonObject(MemberSerialization.OptIn)]
public class NavigationMetadata : IMetadata
{
    [JsonProperty] public string VersionGuid { get; set; }
    [JsonProperty] public bool SharedUse { get; set; }
    [JsonProperty] public List<PageNavigationItemMetadata> QuickLaunch { get; set; }
    [JsonProperty] public List<PageNavigationItemMetadata> TopNavigationBar { get; set; }
}

[JsonObject(MemberSerialization.OptIn)]
public class PageNavigationItemMetadata : IMetadata
{
    /// <summary>
    /// Children is a single string, not a nested list of items.
    /// </summary>
    [JsonProperty] public string Children { get; set; }
    [JsonProperty] public string AudienceIds { get; set; }
    [JsonProperty] public long Id { get; set; }
    [JsonProperty] public bool IsDocLib { get; set; }
    [JsonProperty] public bool IsExternal { get; set; }
    [JsonProperty] public bool IsVisible { get; set; }
    [JsonProperty] public int ListTemplateType { get; set; }
    [JsonProperty] public string Title { get; set; }
    [JsonProperty] public string Url { get; set; }
}

/*
 * Describes a SharePoint list's settings for JSON. With opt-in serialization, only the attributed
 * members are written, under lowercase keys.
 */
using JalveBex.Core.Infrastructure.Feature;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SelridorRest;

[JsonObject(MemberSerialization.OptIn)]
public class ListMetadata : IMetadata
{
    [JsonProperty("description")] public string Description { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("contentTypesEnabled")] public bool? ContentTypesEnabled { get; set; }
    [JsonProperty("hidden")] public bool? Hidden { get; set; }
    /// <summary>
    /// Template is required, so object initializers cannot leave it out.
    /// </summary>
    [JsonProperty("template")] public required string Template { get; set; }
    [JsonProperty("listTemplateType")] public int ListTemplateType { get; set; }
    [JsonProperty("templateFeatureId")] public string? TemplateFeatureId { get; set; }
    /// <summary>
    /// The JSON key is showInSiteNawigation, which differs from the property name, so payloads must
    /// carry that exact key.
    /// </summary>
    [JsonProperty("showInSiteNawigation")] public bool ShowInSiteNavigation { get; set; }
}

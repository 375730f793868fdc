/*
 * Carries a site page's title, URL, version, layout, banner images, content type, canvas content
 * and ids for JSON. With opt-in serialization and unnamed JsonProperty attributes, each key
 * matches its property name.
 */
using JalveBex.Core.Infrastructure.Feature;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SelridorRest;

[JsonObject(MemberSerialization.OptIn)]
public class PageMetadata : IMetadata
{
    [JsonProperty] public string Title { get; set; }
    [JsonProperty] public string Url { get; set; }
    [JsonProperty] public string Version { get; set; }
    [JsonProperty] public string PageLayoutType { get; set; }
    [JsonProperty] public string BannerImageUrl { get; set; }
    [JsonProperty] public string BannerThumbnailUrl { get; set; }
    [JsonProperty] public string ContentTypeId { get; set; }
    [JsonProperty] public string CanvasContent1 { get; set; }
    /// <summary>
    /// UniqueId is required, so an object initializer must supply it.
    /// </summary>
    [JsonProperty] public required string UniqueId { get; set; }
    [JsonProperty] public string ClientSideApplicationId { get; set; }
}

using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SharePoint;

/// <summary>
/// Page fields are serialized through JsonProperty; ExternalSourceId and PageType are left out of
/// the JSON.
/// </summary>
public class SitePage
{
    /// <summary>
    ///     Gets a string representation of the absolute site relative URL of the preview image associated with the page.
    /// </summary>
    [JsonProperty]
    public string BannerImageUrl { get; set; }

    /// <summary>
    ///     Gets a string representation of the ID of the contentTypeTemplate image associated with the page.
    /// </summary>
    [JsonProperty]
    public string ContentTypeId { get; set; }

    /// <summary>
    ///     Gets a string representation of the name of the file associated with the page.
    /// </summary>
    [JsonProperty]
    public string FileName { get; set; }

    /// <summary>
    ///     Gets the file size of the page.
    /// </summary>
    [JsonProperty]
    public long FileSize { get; set; }

    /// <summary>
    ///     Gets a DateTime representation of the date and time the page was last modified.
    /// </summary>
    [JsonProperty]
    public DateTime? LastModifiedDateTime { get; set; }

    /// <summary>
    ///     Gets a string representation of the PageLayoutType for the page.
    /// </summary>
    [JsonProperty]
    public string PageLayoutType { get; set; }

    /// <summary>
    ///     Gets a string representation of the title for the page.
    /// </summary>
    [JsonProperty]
    public string Title { get; set; }

    /// <summary>
    ///     Gets a UUID representation of the unique Id for the page.
    /// </summary>
    [JsonProperty]
    public Guid? UniqueId { get; set; }

    /// <summary>
    ///     Gets a string representation of the absolute site relative URL of the page.
    /// </summary>
    [JsonProperty]
    public string Url { get; set; }

    /// <summary>
    ///     Gets a string representation of the version number of the page.
    /// </summary>
    [JsonProperty]
    public string Version { get; set; }

    [JsonProperty] public string CanvasContent1 { get; set; }

    [JsonProperty] public string WikiField { get; set; }

    [JsonProperty] public string ClientSideApplicationId { get; set; }

    /// <summary>
    /// Derived from UniqueId; gives an empty string when UniqueId is null, so callers never receive
    /// null.
    /// </summary>
    [JsonIgnore] public string ExternalSourceId => UniqueId?.ToString() ?? "";

    /// <summary>
    /// Excluded from JSON, so it must be set again after deserialization.
    /// </summary>
    [JsonIgnore] public string PageType { get; set; }
}

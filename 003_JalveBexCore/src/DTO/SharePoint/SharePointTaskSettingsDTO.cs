/*
 * Extends the Microsoft task settings with a site object that the JSON must supply non-null; the
 * class is sealed.
 */
using JalveBex.Core.Office365.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.DTO.SharePoint;

[JsonObject(MemberSerialization.OptIn)]
public sealed class SharePointTaskSettingsDTO : MicrosoftTaskSettingsDTO
{
    [JsonProperty(PropertyName = "site", Required = Required.Always)]
    public SiteDTO? Site { get; set; }
}

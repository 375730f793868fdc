using Newtonsoft.Json;

namespace JalveBex.Core.DTO;

/// <summary>
/// Both keys are optional and may stay null.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class TaskSettingsListRecord
{
    /// <summary>
    /// Gets or sets the organization name and guid
    /// </summary>
    [JsonProperty(PropertyName = "organization")]
    public NameAndGuidListRecord? Organization { get; set; }
    
    /// <summary>
    /// Gets or sets the service provider name and guid
    /// </summary>
    [JsonProperty(PropertyName = "serviceConfig")]
    public NameAndGuidListRecord? ServiceConfig { get; set; }
}

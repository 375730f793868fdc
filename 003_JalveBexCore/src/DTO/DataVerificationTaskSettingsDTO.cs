using JalveBex.Core.Office365.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.DTO;

/// <summary>
/// The two protected entity properties are nullable in C#, but Required.Always still rejects both a
/// missing key and an explicit null.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class DataVerificationTaskSettingsDTO : MicrosoftTaskSettingsDTO
{
    /// <summary>
    /// Gets or sets the service feature name and guid
    /// </summary>
    [JsonProperty(PropertyName = "serviceFeature", Required = Required.Always)]
    public NameAndGuidListRecord ServiceFeature { get; set; } = default!;

    /// <summary>
    /// Gets or sets the feature container guid
    /// </summary>
    [JsonProperty(PropertyName = "featureContainerGuid", Required = Required.Always)]
    public string FeatureContainerGuid { get; set; } = default!;

    /// <summary>
    /// Gets or sets the protected entity type
    /// </summary>
    [JsonProperty(PropertyName = "protectedEntityType", Required = Required.Always)]
    public string? ProtectedEntityType { get; set; }

    /// <summary>
    /// Gets or sets the protected entity guid
    /// </summary>
    [JsonProperty(PropertyName = "protectedEntityGuid", Required = Required.Always)]
    public string? ProtectedEntityGuid { get; set; }
}

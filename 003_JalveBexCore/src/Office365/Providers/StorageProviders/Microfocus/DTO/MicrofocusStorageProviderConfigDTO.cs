/*
 * JSON configuration reporting type DATAPROTECTOR; under opt-in serialization only client and
 * device are read, and both must be present or deserialization fails.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Providers.StorageProviders.Microfocus.DTO;

[JsonObject(MemberSerialization.OptIn)]
public class MicrofocusStorageProviderConfigDTO : StorageProviderConfigBase
{
    public override StorageProviderType Type => StorageProviderType.DATAPROTECTOR;

    /// <summary>
    /// Backup session client name
    /// </summary>
    [JsonProperty(PropertyName = "client", Required = Required.Always)]
    public string Client { get; set; }

    /// <summary>
    /// EM Device name
    /// </summary>
    [JsonProperty(PropertyName = "device", Required = Required.Always)]
    public string Device { get; set; }
}

/*
 * JSON configuration for the file-system provider, reporting type FILE_SYSTEM; only JsonProperty
 * members are serialized, and a missing storagePath makes deserialization fail.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Providers.StorageProviders.Filesystem.DTO;

[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
public class FilesystemStorageProviderConfigDTO : StorageProviderConfigBase
{
    public override StorageProviderType Type => StorageProviderType.FILE_SYSTEM;

    /// <summary>
    /// Storage path
    /// </summary>
    [JsonProperty(PropertyName = "storagePath", Required = Required.Always)]
    public string StoragePath { get; set; }
}

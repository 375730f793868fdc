/*
 * JSON configuration for the Azure blob provider, reporting type AZURE_BLOB. Under opt-in
 * serialization only the four JsonProperty members are read or written. accountName and accountKey
 * must be present or deserialization fails, while endpointSuffix and container may be absent and
 * stay null.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Providers.StorageProviders.AzureBlob.DTO;

[JsonObject(MemberSerialization.OptIn)]
public class AzureBlobStorageProviderConfigDTO : StorageProviderConfigBase
{
    public override StorageProviderType Type => StorageProviderType.AZURE_BLOB;

    [JsonProperty(PropertyName = "accountName", Required = Required.Always)]
    public string AccountName { get; set; }

    [JsonProperty(PropertyName = "accountKey", Required = Required.Always)]
    public string AccountKey { get; set; }

    [JsonProperty(PropertyName = "endpointSuffix")]
    public string EndpointSuffix { get; set; }

    [JsonProperty(PropertyName = "container")]
    public string Container { get; set; }
}

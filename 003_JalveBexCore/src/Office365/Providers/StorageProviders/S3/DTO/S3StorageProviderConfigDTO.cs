/*
 * Describes the S3 storage settings read from JSON. With opt-in serialization only the attributed
 * properties are mapped, and every listed key must be present. Type is fixed to S3, so the
 * manager's switch takes the S3 branch for this class.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Providers.StorageProviders.S3.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class S3StorageProviderConfigDTO: StorageProviderConfigBase
    {
        public override StorageProviderType Type => StorageProviderType.S3;

        [JsonProperty("accessKey", Required = Required.Always)]
        public string AccessKey { get; set; }

        [JsonProperty("accessSecret", Required = Required.Always)]
        public string AccessSecret { get; set; }

        [JsonProperty("bucketName", Required = Required.Always)]
        public string BucketName { get; set; }

        [JsonProperty("region", Required = Required.Always)]
        public string? Region { get; set; }

        [JsonProperty("pathStyleAccess", Required = Required.Always)]
        public bool PathStyleAccess { get; set; }

        [JsonProperty("endpointUrl", Required = Required.Always)]
        public string? EndpointUrl { get; set; }
    }
}

/*
 * Holds the S3 settings as read-only values, copied field by field from the JSON DTO by the
 * storage provider manager. It does no checks itself; S3StorageProvider.CreateAsync rejects a null
 * key, secret or bucket.
 */
namespace JalveBex.Core.Office365.Providers.StorageProviders.S3
{
    public class S3StorageProviderConfig
    {
        public string AccessKey { get; }
        public string AccessSecret { get; }
        public string BucketName { get; }
        public string? Region { get; }
        public bool PathStyleAccess { get; }
        public string? EndpointUrl { get; }

        public S3StorageProviderConfig(string accessKey, string accessSecret, string bucketName, string? region, bool pathStyleAccess, string? endpointUrl)
        {
            AccessKey = accessKey;
            AccessSecret = accessSecret;
            BucketName = bucketName;
            Region = region;
            PathStyleAccess = pathStyleAccess;
            EndpointUrl = endpointUrl;
        }
    }
}

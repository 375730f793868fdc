/*
 * Stores, reads, lists and deletes objects in one S3 bucket, turning backslash paths into
 * slash-separated keys first. Instances come only from CreateAsync, which checks the config and
 * then builds a client whose region is matched to the bucket's reported location before the
 * private constructor stores it. Uploads over 10 MB go through a multipart upload that is aborted
 * on any failure, and smaller ones use a single put. The one client is shared by all operations
 * and disposed with the provider.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Providers.StorageProviders.S3
{
    public class S3StorageProvider : StorageProvider
    {
        private const string DefaultRegion = "us-east-1";
        /// <summary>
        /// Only streams strictly larger than this go multipart; a stream of exactly 10 MB is
        /// uploaded in one request.
        /// </summary>
        private const long MultipartMinimalFileSize = 10 * 1024 * 1024;
        private const long MultipartMinimalPartSize = 5 * 1024 * 1024; // S3 protocol minimum part size is 5 MB

        private readonly ILogger _logger;
        private readonly S3StorageProviderConfig _config;
        private readonly IAmazonS3 _client;

        protected override async Task StoreAsync(Stream sourceStream, string destinationFilename, CancellationToken cancellationToken)
        {
            // S3 keys use '/', so a path such as a\b.txt becomes a/b.txt; the same mapping on
            // read, delete and list keeps keys matching. Reading Length below requires a stream
            // that knows its size.
            destinationFilename = destinationFilename.Replace('\\', '/');

            if (sourceStream.Length > MultipartMinimalFileSize)
            {
                await UploadMultipartAsync(sourceStream, destinationFilename, cancellationToken);
            }
            else
            {
                await _client.UploadObjectFromStreamAsync(_config.BucketName, destinationFilename, sourceStream, null, cancellationToken);
            }
        }

        protected override Task<Stream> GetReadStreamAsync(string sourceFilename, CancellationToken cancellationToken)
        {
            sourceFilename = sourceFilename.Replace('\\', '/');
            return _client.GetObjectStreamAsync(_config.BucketName, sourceFilename, null, cancellationToken);
        }

        protected override async Task DeleteAsync(string path, CancellationToken cancellationToken)
        {
            path = path.Replace('\\', '/');
            await _client.DeleteObjectAsync(_config.BucketName, path, cancellationToken);
        }

        protected override bool CanDeleteRecursive => false;

        /// <summary>
        /// Collects full object keys under the prefix. It follows continuation tokens page by page
        /// until a response is no longer truncated, and a null path sends no prefix, so the whole
        /// bucket is listed.
        /// </summary>
        protected override async Task<List<string>> ListFilesAsync(string? path, CancellationToken cancellationToken)
        {
            var files = new List<string>();
            path = path?.Replace('\\', '/');

            var request = new ListObjectsV2Request
            {
                BucketName = _config.BucketName,
                Prefix = path
            };

            ListObjectsV2Response response = null!;
            do
            {
                response = await _client.ListObjectsV2Async(request, cancellationToken);
                files.AddRange(response.S3Objects.Select(s3Object => s3Object.Key));

                request.ContinuationToken = response.NextContinuationToken;
            }
            while (response?.IsTruncated == true);

            return files;
        }

        /// <summary>
        /// The checks run before any network work, because building the client already calls S3 for
        /// the bucket location.
        /// </summary>
        public static async Task<S3StorageProvider> CreateAsync(ILogger logger, S3StorageProviderConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            if (config.AccessKey == null)
            {
                throw new ArgumentNullException(nameof(config.AccessKey));
            }

            if (config.AccessSecret == null)
            {
                throw new ArgumentNullException(nameof(config.AccessSecret));
            }

            if (config.BucketName == null)
            {
                throw new ArgumentNullException(nameof(config.BucketName));
            }

            var client = await GetClientAsync(config);
            return new S3StorageProvider(logger, config, client);
        }

        /// <summary>
        /// Private, so every instance gets a client prepared by GetClientAsync.
        /// </summary>
        private S3StorageProvider(ILogger logger, S3StorageProviderConfig config, IAmazonS3 client) : base(logger)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            if (config.AccessKey == null)
            {
                throw new ArgumentNullException(nameof(config.AccessKey));
            }

            if (config.AccessSecret == null)
            {
                throw new ArgumentNullException(nameof(config.AccessSecret));
            }

            if (config.BucketName == null)
            {
                throw new ArgumentNullException(nameof(config.BucketName));
            }

            _logger = logger;
            _config = config;
            _client = client;
        }

        /// <summary>
        /// Disposes the client shared by all operations.
        /// </summary>
        public override void Dispose()
        {
            _client.Dispose();
        }

        /// <summary>
        /// Builds a client from the configured region and optional custom endpoint, then asks S3
        /// where the bucket lives. The first client is kept only when the answer equals the
        /// configured region; otherwise it is disposed and a second client is built with adjusted
        /// settings.
        /// </summary>
        private static async Task<IAmazonS3> GetClientAsync(S3StorageProviderConfig config)
        {
            var credentials = new BasicAWSCredentials(config.AccessKey, config.AccessSecret);

            var amazonS3Config = new AmazonS3Config
            {
                AllowAutoRedirect = true,
                ForcePathStyle = config.PathStyleAccess
            };

            if (!string.IsNullOrEmpty(config.Region))
            {
                amazonS3Config.RegionEndpoint = RegionEndpoint.GetBySystemName(config.Region ?? DefaultRegion);
            }

            if (!string.IsNullOrEmpty(config.EndpointUrl))
            {
                amazonS3Config.ServiceURL = config.EndpointUrl;
            }

            var s3Client = new AmazonS3Client(credentials, amazonS3Config);
            GetBucketLocationResponse response = await s3Client.GetBucketLocationAsync(config.BucketName);

            if (response.Location.Value == config.Region)
            {
                return s3Client;
            }

            // An empty location is treated as us-east-1. Example: eu-west-1 is configured, the
            // bucket reports eu-central-1 and there is no endpoint URL, so the new client points
            // at eu-central-1. A null Region with an empty answer also ends in the us-east-1
            // branch.
            if (string.IsNullOrEmpty(response.Location.Value))
            {
                amazonS3Config.RegionEndpoint = RegionEndpoint.USEast1;
            }
            else if (string.IsNullOrEmpty(config.EndpointUrl))
            {
                amazonS3Config.RegionEndpoint = RegionEndpoint.GetBySystemName(response.Location.Value);
            }
            else
            {
                amazonS3Config.AuthenticationRegion = response.Location.Value;
            }

            // The new client targets the region reported for the bucket; with a custom endpoint,
            // only the signing region changes.
            s3Client.Dispose();
            return new AmazonS3Client(credentials, amazonS3Config);
        }

        /// <summary>
        /// Part size is the stream length divided by 10,000, raised to at least 5 MB. Example: 12
        /// MB gives 1,258 bytes, which is raised to 5 MB, so the parts are 5, 5 and 2 MB, numbered
        /// 1 to 3; 100 GiB gives 10,737,418 bytes per part. Each part's ETag and number are kept
        /// for the completion request.
        /// </summary>
        private async Task UploadMultipartAsync(Stream sourceStream, string destinationFilename, CancellationToken cancellationToken)
        {
            long partSize = sourceStream.Length / 10000; // part size is the stream length divided by the max parts (10.000)
            partSize = partSize < MultipartMinimalPartSize ? MultipartMinimalPartSize : partSize; // if it is under the AWS minimum, then the minimum

            long sendBytes = 0;

            var initialRequest = await _client.InitiateMultipartUploadAsync(_config.BucketName, destinationFilename, cancellationToken);
            var partEtagList = new List<PartETag>();

            try
            {
                int partNumber = 0;
                while (sendBytes < sourceStream.Length)
                {
                    // prevent trying to send 0 bytes or more than is left
                    long bytesToSend = (sendBytes + partSize < sourceStream.Length) ? partSize : sourceStream.Length - sendBytes;

                    var uploadPartRequest = new UploadPartRequest
                    {
                        BucketName = _config.BucketName,
                        Key = destinationFilename,
                        UploadId = initialRequest.UploadId,
                        InputStream = sourceStream,
                        PartNumber = ++partNumber,
                        PartSize = bytesToSend
                    };

                    UploadPartResponse response = await _client.UploadPartAsync(uploadPartRequest, cancellationToken);
                    partEtagList.Add(new PartETag { ETag = response.ETag, PartNumber = partNumber });

                    sendBytes += bytesToSend;
                }

                var compRequest = new CompleteMultipartUploadRequest
                {
                    BucketName = _config.BucketName,
                    Key = destinationFilename,
                    UploadId = initialRequest.UploadId,
                    PartETags = partEtagList
                };

                await _client.CompleteMultipartUploadAsync(compRequest, cancellationToken);
            }
            catch
            {
                // Aborting the upload id discards the parts already sent, and the original
                // exception is then rethrown.
                await _client.AbortMultipartUploadAsync(_config.BucketName, destinationFilename, initialRequest.UploadId, cancellationToken);
                throw;
            }
        }
    }
}

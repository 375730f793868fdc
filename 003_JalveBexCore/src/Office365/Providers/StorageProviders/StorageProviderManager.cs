/*
 * Hands out storage providers for a task's storage config ids, creating each one at most once per
 * pair of config id and user id and reusing it afterward. A lookup fetches the config from the
 * REST service, and a switch on its type then turns the matching DTO into a concrete provider. A
 * single semaphore serializes every lookup and creation. Dispose disposes all cached providers
 * together with the semaphore.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Selridor;
using JalveBex.Core.Office365.Providers.StorageProviders.AzureBlob;
using JalveBex.Core.Office365.Providers.StorageProviders.AzureBlob.DTO;
using JalveBex.Core.Office365.Providers.StorageProviders.Filesystem.DTO;
using JalveBex.Core.Office365.Providers.StorageProviders.FilesystemSPP;
using JalveBex.Core.Office365.Providers.StorageProviders.FilesystemSPP.DTO;
using JalveBex.Core.Office365.Providers.StorageProviders.Microfocus;
using JalveBex.Core.Office365.Providers.StorageProviders.Microfocus.DTO;
using JalveBex.Core.Office365.Providers.StorageProviders.S3;
using JalveBex.Core.Office365.Providers.StorageProviders.S3.DTO;
namespace JalveBex.Core.Office365.Providers.StorageProviders
{
    public class StorageProviderManager: IStorageProviderManager
    {
        private readonly ILogger _logger;
        private readonly string _logDir;
        /// <summary>
        /// The key is the config id plus the user id, so the same config used by two users yields
        /// two separate providers.
        /// </summary>
        private readonly Dictionary<(string ConfigGuid, string UserId), IStorageProvider> _storageProviders = new ();
        private readonly SemaphoreSlim _lock = new(1, 1);

        public StorageProviderManager(ILogger logger, string logDir)
        {
            _logger = logger;
            _logDir = logDir;
        }

        public void Dispose()
        {
            foreach (IStorageProvider? provider in _storageProviders.Values)
            {
                provider?.Dispose();
            }

            _lock.Dispose();
        }

        /// <summary>
        /// Resolves providers in list order, one await at a time. A config id listed twice makes
        /// Dictionary.Add throw, and a null StorageConfigs list fails in the foreach.
        /// </summary>
        public async Task<Dictionary<string, IStorageProvider>> GetAllAsync(IPublicSelridorRestService service, IAdditionalProperties task, string userId, CancellationToken cancellationToken)
        {
            var storageProviders = new Dictionary<string, IStorageProvider>();
            foreach (var storageConfigGuid in task.StorageConfigs!)
            {
                var storageProvider = await GetAsync(service, storageConfigGuid, userId, cancellationToken);
                storageProviders.Add(storageConfigGuid, storageProvider);
            }

            return storageProviders;
        }

        public async Task<IStorageProvider> GetFirstAsync(IPublicSelridorRestService service, IAdditionalProperties task, string userId, CancellationToken cancellationToken)
        {
            // First throws InvalidOperationException when the task lists no storage config.
            var storageConfigGuid = task.StorageConfigs!.First();

            return await GetAsync(service, storageConfigGuid, userId, cancellationToken);
        }

        private async Task<IStorageProvider> GetAsync(IPublicSelridorRestService service, string storageConfigGuid, string userId, CancellationToken cancellationToken)
        {
            // The lock spans the cache check, the REST call and provider creation, so two
            // concurrent callers for the same key cannot both create and add a provider. The cost
            // is that every lookup waits behind one slow creation.
            await _lock.WaitAsync(cancellationToken);
            try
            {
                if (_storageProviders.TryGetValue((storageConfigGuid, userId), out var storageProvider))
                {
                    return storageProvider;
                }

                var storageProviderConfig = await service.GetStorageProviderConfigAsync(storageConfigGuid, cancellationToken);
                var provider = await CreateStorageProviderByConfigAsync(storageProviderConfig);
                
                // The entry is added only after creation succeeds, so a failed fetch or creation
                // leaves no entry and the next call retries.
                _storageProviders.Add((storageConfigGuid, userId), provider);
                return provider;
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task<IStorageProvider> CreateStorageProviderByConfigAsync(StorageProviderConfigBase config)
        {
            // The DTO must both carry the type and be the matching class. A mismatch throws
            // ArgumentNullException with the expected class named in the message, and an unknown
            // type throws NotImplementedException. Only the S3 branch awaits, because its client
            // contacts S3 while it is being built.
            switch (config.Type)
            {
                case StorageProviderType.FILE_SYSTEM:
                    var filesystemConfig = config as FilesystemStorageProviderConfigDTO ?? throw new ArgumentNullException(nameof(config), "Is not FilesystemStorageProviderConfigDTO");
                    return new Filesystem.FilesystemStorageProvider(_logger, filesystemConfig.StoragePath);
                case StorageProviderType.AZURE_BLOB:
                    var azureConfig = config as AzureBlobStorageProviderConfigDTO ?? throw new ArgumentNullException(nameof(config), "Is not AzureBlobStorageProviderConfigDTO");
                    var azureCredential = new AzureBlobCredential(azureConfig.AccountName, azureConfig.AccountKey);
                    var azureOptional = new AzureBlobOptional(azureConfig.Container, azureConfig.EndpointSuffix);
                    return new AzureBlobStorageProvider(_logger, azureCredential, azureOptional);
                case StorageProviderType.FILE_SYSTEM_SPP:
                    var filesystemSPPProviderConfig = config as FilesystemSPPStorageProviderConfigDTO ?? throw new ArgumentNullException(nameof(config), "Is not FilesystemSPPStorageProviderConfigDTO");
                    return new FilesystemSPPStorageProvider(_logger, filesystemSPPProviderConfig.StoragePath);
                case StorageProviderType.DATAPROTECTOR:
                    var microfocusProviderConfigDTO = config as MicrofocusStorageProviderConfigDTO ?? throw new ArgumentNullException(nameof(config), "Is not MicrofocusStorageProviderConfigDTO");
                    // The Data Protector provider also receives the manager's log directory.
                    var microfocusProviderConfig = new MicrofocusStorageProviderConfig(microfocusProviderConfigDTO.Client, microfocusProviderConfigDTO.Device, _logDir);

                    return new MicrofocusStorageProvider(_logger, microfocusProviderConfig);
                case StorageProviderType.S3:
                    var s3Config = config as S3StorageProviderConfigDTO ?? throw new ArgumentNullException(nameof(config), "Is not S3StorageProviderConfig");
                    var s3Credential = new S3StorageProviderConfig(s3Config.AccessKey, s3Config.AccessSecret, s3Config.BucketName, s3Config.Region, s3Config.PathStyleAccess, s3Config.EndpointUrl);
                    return await S3StorageProvider.CreateAsync(_logger, s3Credential);
                default:
                    throw new NotImplementedException($"Provider {config.Type} is not implemented");
            }
        }
    }
}

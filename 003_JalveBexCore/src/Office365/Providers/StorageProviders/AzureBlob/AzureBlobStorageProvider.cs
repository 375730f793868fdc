/*
 * Stores, reads, deletes and lists files as blobs in a single Azure container by implementing the
 * StorageProvider hooks. The constructor checks the credential and options, builds a connection
 * string, gets the container client and creates the container if it is missing. Every later
 * operation then goes through that one container client. Azure "already exists" and "not found"
 * failures become the provider's own storage exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Specialized;
using JalveBex.Core.Infrastructure.Extensions;
using Serilog;

namespace JalveBex.Core.Office365.Providers.StorageProviders.AzureBlob;

public class AzureBlobStorageProvider : StorageProvider
{
    private readonly BlobContainerClient _containerClient;

    public AzureBlobStorageProvider(ILogger logger, AzureBlobCredential credential, AzureBlobOptional optional = null) : base(logger)
    {
        // With no options, the shared Default is used; its Container is null unless something has
        // set it, and in that case the container check below throws.
        optional ??= AzureBlobOptional.Default;

        if (credential == null)
        {
            throw new ArgumentNullException(nameof(credential));
        }
        if (credential.AccountName == null)
        {
            throw new ArgumentNullException("credential.AccountName");
        }
        if (credential.AccountKey == null)
        {
            throw new ArgumentNullException("credential.AccountKey");
        }
        if (optional.Endpoint == null)
        {
            throw new ArgumentNullException(nameof(optional.Endpoint));
        }
        if (optional.Container == null)
        {
            throw new ArgumentNullException(nameof(optional.Container));
        }

        // The protocol is always https, and the endpoint becomes EndpointSuffix; for example,
        // account "acct" with suffix core.windows.net addresses acct.blob.core.windows.net.
        var connectionString = $"DefaultEndpointsProtocol=https;AccountName={credential.AccountName};AccountKey={credential.AccountKey};EndpointSuffix={optional.Endpoint}";
        var blobServiceClient = new BlobServiceClient(connectionString);
        _containerClient = blobServiceClient.GetBlobContainerClient(optional.Container);
        // This call is synchronous and runs during construction, so creating the provider makes a
        // network request and throws if that request fails.
        _containerClient.CreateIfNotExists();
    }

    /// <summary>
    /// DeleteAsync removes only the single blob with the exact name, never everything under a
    /// prefix.
    /// </summary>
    protected override bool CanDeleteRecursive => false;

    protected override async Task StoreAsync(Stream sourceStream, string destinationFilename, CancellationToken cancellationToken)
    {
        try
        {
            // UploadBlobAsync does not overwrite: an existing name fails with BlobAlreadyExists,
            // which becomes FileAlreadyExistsStorageProviderException, while other request
            // failures propagate unchanged.
            await _containerClient.UploadBlobAsync(destinationFilename, sourceStream, cancellationToken);
        }
        catch (RequestFailedException e) when (e.ErrorCode == AzureBlobErrorCodes.BlobAlreadyExists)
        {
            throw new FileAlreadyExistsStorageProviderException(destinationFilename, e);
        }
    }

    protected override async Task<Stream> GetReadStreamAsync(string sourceFilename, CancellationToken cancellationToken)
    {
        try
        {
            var blobClient = _containerClient.GetBlobClient(sourceFilename);
            // GetBlobClient makes no request; a missing blob shows up only when opening the
            // stream, and the filter maps that to FileNotFoundStorageProviderException.
            return await blobClient.OpenReadAsync(cancellationToken: cancellationToken);
        }
        catch (RequestFailedException e) when (e.ErrorCode == AzureBlobErrorCodes.BlobNotFound)
        {
            throw new FileNotFoundStorageProviderException(sourceFilename, e);
        }
    }

    protected override async Task DeleteAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            // A missing blob becomes FileNotFoundStorageProviderException; any other request
            // failure propagates as is.
            await _containerClient.DeleteBlobAsync(path, cancellationToken: cancellationToken);
        }
        catch (RequestFailedException e) when (e.ErrorCode == AzureBlobErrorCodes.BlobNotFound)
        {
            throw new FileNotFoundStorageProviderException(path, e);
        }
    }

    protected override async Task<List<string>> ListFilesAsync(string path, CancellationToken cancellationToken)
    {
        // Lists every blob whose name starts with path, using no delimiter, so nested names such
        // as a/b/c.txt under prefix "a/" are included.
        var listBlobsAsync = _containerClient.GetBlobsAsync(prefix: path, cancellationToken: cancellationToken);
        // Blobs with an empty content type are dropped, and only blob names are returned.
        return await listBlobsAsync
            .Where(w => !string.IsNullOrEmpty(w.Properties.ContentType))
            .Select(blob => blob.Name)
            .ToListAsync(cancellationToken);
    }
}

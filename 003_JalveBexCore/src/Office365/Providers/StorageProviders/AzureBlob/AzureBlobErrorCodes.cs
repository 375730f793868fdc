/*
 * Error-code strings compared with RequestFailedException.ErrorCode; nameof makes each value equal
 * its own field name, such as "BlobNotFound".
 */
namespace JalveBex.Core.Office365.Providers.StorageProviders.AzureBlob;

public static class AzureBlobErrorCodes
{
    public static readonly string BlobAlreadyExists = nameof(BlobAlreadyExists);
    public static readonly string BlobNotFound = nameof(BlobNotFound);
}

/*
 * Immutable storage account name and key, both set once in the constructor;
 * AzureBlobStorageProvider throws if either is null.
 */
namespace JalveBex.Core.Office365.Providers.StorageProviders.AzureBlob;

public class AzureBlobCredential
{
    public string AccountName { get; }
    public string AccountKey { get; }

    public AzureBlobCredential(string accountName, string accountKey)
    {
        AccountName = accountName;
        AccountKey = accountKey;
    }
}

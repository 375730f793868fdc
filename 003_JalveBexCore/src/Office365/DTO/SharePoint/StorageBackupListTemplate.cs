/*
 * Storable wrapper holding only a storage object and a size; Size starts at 0 until the caller
 * sets it.
 */
using JalveBex.Core.Office365.Providers.StorageProviders;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class StorageBackupListTemplate : IStorableObject
    {
        public StorageBackupListTemplate(IStorageObject storageObject)
        {
            StorageObject = storageObject;
        }

        public IStorageObject StorageObject { get; set; }
        public long Size { get; set; }
    }
}

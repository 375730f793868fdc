using JalveBex.Core.Office365.Providers.StorageProviders;
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    /// <summary>
    /// List item or library document is considered a file
    /// Aggregated details are used for file retrieval queue/dataflow
    /// </summary>
    public class StorageBackupListItem : IStorableObject
    {
        /// <summary>
        /// A list item row and its change type, queued for storage.
        /// </summary>
        public StorageBackupListItem(ListItemsRow listItem, ChangeType action, IStorageObject storageObject)
        {
            ListItem = listItem;
            Action = action;
            StorageObject = storageObject;
        }

        public ListItemsRow ListItem { get; }
        public ChangeType Action { get; }
        public IStorageObject StorageObject { get; set; }
        public long Size { get; set; }
    }
}

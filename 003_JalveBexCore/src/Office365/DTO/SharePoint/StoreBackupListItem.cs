/*
 * Store-side record for a Microsoft Graph list item backup that implements IStoreObject. The item,
 * change type and temp guid are fixed, while the backed-up flag, guid, version guid, new-file flag
 * and size are settable.
 */
using Microsoft.Graph;
using Microsoft.SharePoint.Client;
using ChangeType = Microsoft.SharePoint.Client.ChangeType;
using ListItem = Microsoft.Graph.ListItem;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class StoreBackupListItem : IStoreObject
    {
        public StoreBackupListItem(ListItem listItem, ChangeType action, bool backup, string tempGuid, string guid)
        {
            ListItem = listItem;
            Action = action;
            BackedUp = backup;
            TempGuid = tempGuid;
            Guid = guid;
        }

        /// <summary>
        /// The item is the Graph ListItem, while Action is the SharePoint client ChangeType, as the
        /// aliases select, since both namespaces define each name.
        /// </summary>
        public ListItem ListItem { get; }
        public ChangeType Action { get; }
        public bool BackedUp { get; set; }
        public string TempGuid { get; }
        public string Guid { get; set; }
        public string VersionGuid { get; set; }
        public bool IsNewFile { get; set; }
        public long Size { get; set; }
    }
}

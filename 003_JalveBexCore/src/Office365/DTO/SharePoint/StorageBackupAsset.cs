/*
 * Mutable store-side record of a site asset backup that implements IStoreObject. The asset, action
 * and temp guid are fixed at construction. The backed-up flag, guid, version guid, new-file flag
 * and size can all be updated afterwards.
 */
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class StorageBackupAsset : IStoreObject
    {
        public StorageBackupAsset(SiteAsset asset, ChangeType action, bool backup, string tempGuid, string guid)
        {
            Asset = asset;
            Action = action;
            BackedUp = backup;
            TempGuid = tempGuid;
            Guid = guid;
        }

        public SiteAsset Asset { get; }
        public ChangeType Action { get; }
        public bool BackedUp { get; set; }
        public string TempGuid { get; }
        public string Guid { get; set; }
        public string VersionGuid { get; set; }
        public bool IsNewFile { get; set; }
        public long Size { get; set; }
    }
}

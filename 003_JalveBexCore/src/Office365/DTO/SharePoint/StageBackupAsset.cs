/*
 * Staged form of a site asset backup that implements IStageObject. It adds the final guid and the
 * version guid to the backup result, and takes its external source id from the asset.
 */
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class StageBackupAsset : IStageObject
    {
        public StageBackupAsset(SiteAsset asset, ChangeType action, bool backup, string tempGuid, string guid, string versionGuid)
        {
            Asset = asset;
            Action = action;
            BackedUp = backup;
            TempGuid = tempGuid;
            Guid = guid;
            VersionGuid = versionGuid;
        }

        public SiteAsset Asset { get; }
        public ChangeType Action { get; }
        /// <summary>
        /// Reads Asset.UniqueId on each access, so Asset must be non-null whenever this is read.
        /// </summary>
        public string ExternalSourceId => Asset.UniqueId;
        public bool BackedUp { get; }
        public string TempGuid { get; }
        public string Guid { get; }
        public string VersionGuid { get; }
        public long Size { get; }

        /// <summary>
        /// Carries over the asset, action, backed-up flag, temp guid and guid. The store object's
        /// VersionGuid and Size start at their defaults.
        /// </summary>
        public IStoreObject ToStoreObject()
        {
            return new StorageBackupAsset(Asset, Action, BackedUp, TempGuid, Guid);
        }
    }
}

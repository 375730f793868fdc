/*
 * Immutable pair of a SharePoint site asset and the change type that applies to it during backup.
 */
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class DetailsBackupAsset
    {
        public DetailsBackupAsset(SiteAsset asset, ChangeType action)
        {
            Asset = asset;
            Action = action;
        }

        public SiteAsset Asset { get; }
        public ChangeType Action { get; }
    }
}

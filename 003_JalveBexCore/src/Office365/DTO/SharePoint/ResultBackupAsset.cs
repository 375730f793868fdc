/*
 * Immutable outcome of backing up one site asset: the asset, its change type, whether it was
 * backed up, and a temp guid that defaults to null.
 */
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class ResultBackupAsset
    {
        public ResultBackupAsset(SiteAsset asset, ChangeType action, bool backup, string tempGuid = null)
        {
            Asset = asset;
            Action = action;
            BackedUp = backup;
            TempGuid = tempGuid;
        }

        public SiteAsset Asset { get; }
        public ChangeType Action { get; }
        public bool BackedUp { get; }
        public string TempGuid { get; }
    }
}

/*
 * Immutable record of a SharePoint site asset and its change type. It can also carry the protected
 * object the asset sits under and a file metadata response; both are null when not supplied.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class DetailsBackupAssetItem
    {
        public DetailsBackupAssetItem(SiteAsset item, ChangeType action, ProtectedObjectDetails parent = null, FileMetadataResponse metadataResponse = null)
        {
            Item = item;
            Action = action;
            Parent = parent;
            MetadataResponse = metadataResponse;
        }

        public SiteAsset Item { get; }
        public ChangeType Action { get; }
        public ProtectedObjectDetails Parent { get; }
        public FileMetadataResponse MetadataResponse { get; }
    }
}

/*
 * Holds one SharePoint list row queued for backup with its SharePoint change type, plus optional
 * parent details and file metadata that stay null when not given.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint;

public class DetailsBackupListItem
{
    public DetailsBackupListItem(ListItemsRow listItem, ChangeType action,
        ProtectedObjectDetails parent = null, FileMetadataResponse metadataResponse = null)
    {
        ListItem = listItem;
        Action = action;
        Parent = parent;
        MetadataResponse = metadataResponse;
    }

    public ListItemsRow ListItem { get; }

    public ChangeType Action { get; }

    public ProtectedObjectDetails Parent { get; }

    public FileMetadataResponse MetadataResponse { get; }
}

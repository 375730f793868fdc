/*
 * Carries a site page for backup with its change type, optional parent details and file metadata,
 * and a Skipped flag that defaults to false. All members are get-only, so every value is fixed at
 * construction.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint;

public class DetailsBackupPageItem
{
    public DetailsBackupPageItem(SitePage page, ChangeType action,
        ProtectedObjectDetails parent = null, FileMetadataResponse metadataResponse = null, bool skipped = false)
    {
        Page = page;
        Action = action;
        Parent = parent;
        MetadataResponse = metadataResponse;
        Skipped = skipped;
    }

    public SitePage Page { get; }

    public ChangeType Action { get; }

    public ProtectedObjectDetails Parent { get; }

    public FileMetadataResponse MetadataResponse { get; }

    public bool Skipped { get; }
}

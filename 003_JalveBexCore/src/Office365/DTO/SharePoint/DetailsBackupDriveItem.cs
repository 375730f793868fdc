/*
 * Carries one Graph drive item through backup together with its drive, the change to apply, and
 * optional parent details, last stored version and file metadata, each null when left out.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Enums;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.SharePoint;

public class DetailsBackupDriveItem
{
    public DetailsBackupDriveItem(Drive drive, DriveItem driveItem, Office365ChangeType action,
        ProtectedObjectDetails parent = null,
        ProtectedObjectDetails lastVersion = null, FileMetadataResponse metadataResponse = null)
    {
        Drive = drive;
        DriveItem = driveItem;
        Action = action;
        Parent = parent;
        LastVersion = lastVersion;
        MetadataResponse = metadataResponse;
    }

    public Drive Drive { get; }

    public DriveItem DriveItem { get; }

    public Office365ChangeType Action { get; }

    public ProtectedObjectDetails Parent { get; }

    /// <summary>
    /// LastVersion is the only settable member, so it can be filled in after construction;
    /// everything else is fixed by the constructor.
    /// </summary>
    public ProtectedObjectDetails LastVersion { get; set; }

    public FileMetadataResponse MetadataResponse { get; }
}

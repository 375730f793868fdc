/*
 * Describes one file to restore: the stored source version record, the Graph parent folder it goes
 * under, and an optional existing destination file. ToRestore defaults to false and Action to
 * null, so a caller that leaves them out gets no restore action set.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.SharePoint;

public class DetailsRestoreDriveItem
{
    public DetailsRestoreDriveItem(
        ProtectedObjectVersionListRecord sourceFile,
        DriveItem parent,
        bool toRestore = false,
        DriveItem destinationFile = null,
        Office365ChangeType? action = null)
    {
        SourceFile = sourceFile;
        Parent = parent;
        ToRestore = toRestore;
        DestinationFile = destinationFile;
        Action = action;
    }

    public ProtectedObjectVersionListRecord SourceFile { get; }

    public DriveItem Parent { get; }

    public bool ToRestore { get; }
    public DriveItem DestinationFile { get; }
    public Office365ChangeType? Action { get; }
}

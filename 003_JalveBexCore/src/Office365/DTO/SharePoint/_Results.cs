/*
 * Result and detail records for restoring drive items, list items and generic items. Every value
 * is fixed at construction and exposed through get-only properties.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.SharePoint;

/// <summary>
/// Only the source file and parent are needed. By default the item counts as not restored, and
/// destination, action and size are null.
/// </summary>
public class ResultRestoreDriveItem(
    ProtectedObjectVersionListRecord sourceFile,
    DriveItem parent,
    bool restored = false,
    DriveItem? destinationFile = null,
    Office365ChangeType? action = null,
    long? fileSize = null)
{
    public ProtectedObjectVersionListRecord SourceFile { get; } = sourceFile;
    public DriveItem Parent { get; } = parent;
    public bool Restored { get; } = restored;
    public DriveItem? DestinationFile { get; } = destinationFile;
    public Office365ChangeType? Action { get; } = action;
    public long? FileSize { get; } = fileSize;
}

public class DetailsRestoreListItem(ProtectedObjectVersionListRecord lastVersion, string listFolderId, Guid? listId)
{
    public ProtectedObjectVersionListRecord LastVersion { get; } = lastVersion;
    public string ListFolderId { get; } = listFolderId;
    public Guid? ListId { get; } = listId;
}

/// <summary>
/// Unlike DetailsRestoreListItem, this carries a restored flag instead of a list id.
/// </summary>
public class ResultRestoreListItem(ProtectedObjectVersionListRecord lastVersion, string listFolderId, bool restored)
{
    public ProtectedObjectVersionListRecord LastVersion { get; } = lastVersion;
    public string ListFolderId { get; } = listFolderId;
    public bool Restored { get; } = restored;
}

public class ResultRestoreItem<TItem>
{
    /// <summary>
    /// This shorter overload is for callers without a version record. It forwards a null
    /// LastVersion to the full constructor.
    /// </summary>
    public ResultRestoreItem(
        string versionContainerGuid,
        TItem restoredContainer,
        bool restored)
        : this(versionContainerGuid, null, restoredContainer, restored)
    {
    }

    /// <summary>
    /// restored defaults to false, so a caller who passes only the id, version and container gets
    /// an unrestored result.
    /// </summary>
    public ResultRestoreItem(
        string versionContainerGuid,
        ProtectedObjectVersionListRecord? lastVersion,
        TItem restoredContainer,
        bool restored = false)
    {
        VersionContainerGuid = versionContainerGuid;
        LastVersion = lastVersion;
        RestoredContainer = restoredContainer;
        Restored = restored;
    }

    public ProtectedObjectVersionListRecord? LastVersion { get; }

    public string VersionContainerGuid { get; }

    /// <summary>
    /// Nothing here checks for null, so for a reference type TItem this may hold null.
    /// </summary>
    public TItem RestoredContainer { get; }

    public bool Restored { get; }
}

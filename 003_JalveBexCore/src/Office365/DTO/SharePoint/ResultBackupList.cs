/*
 * Holds the outcome of backing up one list: the list's details, the change type and whether it was
 * backed up. It also holds the outcome of restoring one: the version container id, the restored
 * definition, and the restored and skipped flags. All values are fixed at construction.
 */
using JalveBex.Core.Selridor.DTO;
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint;

public class ResultBackupList(ProtectedObjectDetails protectedList, ChangeType action, bool backup)
{
    public ProtectedObjectDetails ProtectedList { get; } = protectedList;
    public ChangeType Action { get; } = action;
    public bool BackedUp { get; } = backup;
}

public class ResultRestoreList(
    string versionContainerGuid,
    ListDefinition? restoredContainer,
    bool restored,
    bool skipped)
{
    public string VersionContainerGuid { get; } = versionContainerGuid;
    public ListDefinition? RestoredContainer { get; } = restoredContainer;
    public bool Restored { get; } = restored;
    public bool Skipped { get; } = skipped;
}

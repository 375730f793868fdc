/*
 * Stage record for a SharePoint list row: the staged file name, GUIDs, size and backed-up flag,
 * plus the row and its change type.
 */
using JalveBex.Core.Office365.Providers.StageProviders;
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint;

public class StageBackupListItem : Providers.StageProviders.IStageObject
{
    public StageBackupListItem(ListItemsRow listItem, ChangeType action, bool backup, string guid,
        string versionGuid, string stageFilename, long size)
    {
        ListItem = listItem;
        Action = action;
        BackedUp = backup;
        Guid = guid;
        VersionGuid = versionGuid;
        StageFilename = stageFilename;
        Size = size;
    }

    public ListItemsRow ListItem { get; }
    public ChangeType Action { get; }
    /// <summary>
    /// The row's ItemUniqueId is read on each access and serves as the external id, so a null
    /// ListItem fails here.
    /// </summary>
    public string ExternalSourceId => ListItem.ItemUniqueId;
    public bool BackedUp { get; }
    public string Guid { get; }

    public string VersionGuid { get; }

    public long Size { get; }
    public string StageFilename { get; }
}

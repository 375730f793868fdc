/*
 * Records whether one SharePoint list row was backed up, along with the change type that was
 * processed for it.
 */
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint;

public class ResultBackupListItem
{
    public ResultBackupListItem(ListItemsRow listItem, ChangeType action, bool backup)
    {
        ListItem = listItem;
        Action = action;
        BackedUp = backup;
    }

    public ListItemsRow ListItem { get; }

    public ChangeType Action { get; }

    public bool BackedUp { get; }
}

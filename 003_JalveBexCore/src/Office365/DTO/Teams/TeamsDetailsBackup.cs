/*
 * Immutable pair of a Microsoft Graph entity of any type T and the Office365 change type to apply
 * when backing it up.
 */
using JalveBex.Core.Office365.Enums;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.Teams
{
    public class TeamsDetailsBackup<T> where T : Entity
    {
        public TeamsDetailsBackup(T backupItem, Office365ChangeType action)
        {
            BackupItem = backupItem;
            Action = action;
        }

        public T BackupItem { get; }
        public Office365ChangeType Action { get; }
    }
}

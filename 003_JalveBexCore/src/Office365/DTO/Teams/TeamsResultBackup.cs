/*
 * Immutable outcome of backing up one Graph entity of any type T. It records the item, its
 * Office365 change type, whether it was backed up, and the temp guid produced by the backup step.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.Teams
{
    public class TeamsResultBackup<T> where T : Entity 
    {
        public TeamsResultBackup(T backupItem, Office365ChangeType action, bool backup, string tempGuid)
        {
            BackupItem = backupItem;
            Action = action;
            BackedUp = backup;
            TempGuid = tempGuid;
        }
        public T BackupItem { get; }
        public Office365ChangeType Action { get; }
        public bool BackedUp { get; }
        public string TempGuid { get; }
        public ProtectedObjectDetails ProtectedObjectDetails { get; }
    }
}

/*
 * Pairs a protected container with its Office365 change type and a backup flag. The flag is the
 * only member that can change after construction.
 */
using System;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;

namespace JalveBex.Core.Office365.DTO.Teams
{
    public class TeamsContainerDetails
    {
        public TeamsContainerDetails(ProtectedObjectDetails item, Office365ChangeType action, bool backup)
        {
            Item = item;
            Action = action;
            Backup = backup;
        }

        public ProtectedObjectDetails Item { get; }
        public Office365ChangeType Action { get; }
        public bool Backup { get; set; }
    }
}

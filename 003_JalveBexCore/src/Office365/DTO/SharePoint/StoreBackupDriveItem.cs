/*
 * Store-side record for a Microsoft Graph drive item backup that implements IStoreObject. The
 * item, its Office365 change type and the temp guid are fixed, while the other status fields are
 * settable. It can also carry the protected containers that need reprocessing.
 */
using System.Collections.Generic;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class StoreBackupDriveItem : IStoreObject
    {
        public StoreBackupDriveItem(DriveItem driveItem, Office365ChangeType action, bool backup, string tempGuid, string guid, List<ProtectedObjectDetails> containersToReProcess = null)
        {
            DriveItem = driveItem;
            Action = action;
            BackedUp = backup;
            TempGuid = tempGuid;
            Guid = guid;
            ContainersToReProcess = containersToReProcess;
        }

        public DriveItem DriveItem { get; }
        public Office365ChangeType Action { get; }
        public bool BackedUp { get; set; }
        public string TempGuid { get; }
        public string Guid { get; set; }
        public string VersionGuid { get; set; }
        public bool IsNewFile { get; set; }
        public long Size { get; set; }

        /// <summary>
        /// Exposed read-only, but it holds the very list given to the constructor, and it is null
        /// when that argument is omitted.
        /// </summary>
        public IReadOnlyList<ProtectedObjectDetails> ContainersToReProcess { get; }
    }
}

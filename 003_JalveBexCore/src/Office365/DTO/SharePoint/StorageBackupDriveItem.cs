/*
 * Bundles a drive, one of its items, the change action and its storage object, plus containers to
 * process again. ContainersToReProcess is exposed read-only and stays null when that argument is
 * omitted. StorageObject and Size can still change after construction.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers.StorageProviders;
using Microsoft.Graph;
using System.Collections.Generic;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class StorageBackupDriveItem : IStorableObject
    {
        public StorageBackupDriveItem(Drive drive, DriveItem driveItem, Office365ChangeType action, 
            IStorageObject storageObject, List<ProtectedObjectDetails> containersToReProcess = null)
        {
            Drive = drive;
            DriveItem = driveItem;
            Action = action;
            StorageObject = storageObject;
            ContainersToReProcess = containersToReProcess;
        }

        public Drive Drive { get; }
        public DriveItem DriveItem { get; }
        public Office365ChangeType Action { get; }
        public IReadOnlyList<ProtectedObjectDetails> ContainersToReProcess { get; }
        public IStorageObject StorageObject { get; set; }
        public long Size { get; set; }
    }
}

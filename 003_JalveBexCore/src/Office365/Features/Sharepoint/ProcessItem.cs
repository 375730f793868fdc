/*
 * Bundles a drive, an item's backup details, its backup result and the drive's synchronization
 * token so they can be passed on together as one unit.
 */
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
    internal class ProcessItem
    {
        public Drive Drive { get; }

        public DetailsBackupDriveItem Source { get; }

        public ResultBackupDriveItem Destination { get; }

        public SynchronizationToken SynchronizationToken { get; }

        /// <summary>
        /// The constructor does no validation, so any argument may be null.
        /// </summary>
        public ProcessItem(
            Drive drive,
            DetailsBackupDriveItem source,
            ResultBackupDriveItem destination,
            SynchronizationToken synchronizationToken
        )
        {
            Drive = drive;
            Source = source;
            Destination = destination;
            SynchronizationToken = synchronizationToken;
        }
    }
}

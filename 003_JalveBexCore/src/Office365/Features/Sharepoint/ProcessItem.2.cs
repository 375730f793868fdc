/*
 * Bundles the drive, the source item's details, its backup result record and the synchronization
 * token for one drive item, set once by the constructor and read-only afterwards.
 */
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SharePoint;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
    internal class ProcessItem
    {
        public Drive? Drive { get; }
        public DetailsBackupDriveItem? Source { get; }
        public ResultBackupDriveItem? Destination { get; }
        public SynchronizationToken? SynchronizationToken { get; }

        /// <summary>
        /// Stores each argument as passed, with no null checks, so the nullable properties hold
        /// whatever the caller supplied.
        /// </summary>
        public ProcessItem(
            Drive drive,
            DetailsBackupDriveItem source,
            ResultBackupDriveItem destination,
            SynchronizationToken synchronizationToken)
        {
            Drive = drive;
            Source = source;
            Destination = destination;
            SynchronizationToken = synchronizationToken;
        }
    }
}

/*
 * Store-side record for a Teams backup item of any Graph entity type that implements IStoreObject.
 * The item, action and temp guid are fixed. The backed-up flag, guid, version guid, new-file flag
 * and size can be updated later.
 */
using System;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Enums;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.Teams
{
    public class TeamsStoreBackup<T> : IStoreObject where T : Entity
    {
        public T BackupItem { get; }
        public Office365ChangeType Action { get; }

        /// <summary>
        /// Throws ArgumentNullException rather than returning null when BackupItem or its Id is
        /// missing.
        /// </summary>
        public string ExternalSourceId => BackupItem?.Id ?? throw new ArgumentNullException(nameof(ExternalSourceId));
        public bool BackedUp { get; set; }
        public string TempGuid { get; }
        public string Guid { get; set; }
        public string VersionGuid { get; set; }
        public bool IsNewFile { get; set; }
        public long Size { get; set; }

        public TeamsStoreBackup(T backupItem, Office365ChangeType action, bool backup, string tempGuid, string guid)
        {
            BackupItem = backupItem;
            Action = action;
            BackedUp = backup;
            TempGuid = tempGuid;
            Guid = guid;
        }
    }
}

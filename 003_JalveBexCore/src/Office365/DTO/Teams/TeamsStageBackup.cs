/*
 * Staged form of a Teams backup item for any Graph entity type that implements IStageObject. It
 * holds the guids and size produced by staging and converts into a TeamsStoreBackup for storage.
 */
using System;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Enums;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.Teams
{
    public class TeamsStageBackup<T> : IStageObject where T : Entity
    {
        /// <summary>
        /// Size defaults to 0 when the caller passes none.
        /// </summary>
        public TeamsStageBackup(T backupItem, Office365ChangeType action, bool backup, string tempGuid, string guid,
            string versionGuid,
            long size = 0)
        {
            BackupItem = backupItem;
            Action = action;
            BackedUp = backup;
            TempGuid = tempGuid;
            Guid = guid;
            VersionGuid = versionGuid;
            Size = size;
        }

        public T BackupItem { get; }
        public Office365ChangeType Action { get; }

        /// <summary>
        /// Throws ArgumentNullException instead of returning null when the item or its Id is null.
        /// </summary>
        public string ExternalSourceId => BackupItem?.Id ?? throw new ArgumentNullException(nameof(ExternalSourceId));
        public bool BackedUp { get; }
        public string TempGuid { get; }
        public string Guid { get; }
        public string VersionGuid { get; }
        public long Size { get; }

        /// <summary>
        /// Only the item, action, backed-up flag, temp guid and guid are passed on. VersionGuid and
        /// Size start at their defaults in the store object.
        /// </summary>
        public IStoreObject ToStoreObject()
        {
            return new TeamsStoreBackup<T>(BackupItem, Action, BackedUp, TempGuid, Guid);
        }
    }
}

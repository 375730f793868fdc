/*
 * Holds a Graph entity queued for backup together with its change type. It can also carry the
 * protected parent object and a file metadata response; both are null when omitted.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Enums;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.Teams
{
    public class TeamsDetailsBackupFileInfo<T> where T : Entity
    {
        public TeamsDetailsBackupFileInfo(T backupItem, Office365ChangeType action, ProtectedObjectDetails parent = null, FileMetadataResponse metadataResponse = null)
        {
            BackupItem = backupItem;
            Action = action;
            Parent = parent;
            MetadataResponse = metadataResponse;
        }

        public T BackupItem { get; }
        public Office365ChangeType Action { get; }
        public ProtectedObjectDetails Parent { get; }
        public FileMetadataResponse MetadataResponse { get; }
        /// <summary>
        /// An int that the constructor does not set, so it stays 0 until assigned.
        /// </summary>
        public int FileSize { get; set; }
    }
}

/*
 * Bundles the input for backing up one mail folder: its external id, the EWS Folder, the change
 * type, and optionally the parent and last-version records. All values are fixed at construction.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using Microsoft.Exchange.WebServices.Data;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class DetailsBackupMailFolder
    {
        /// <summary>
        /// parent and lastVersion default to null, so code reading Parent or LastVersion must
        /// expect either one to be missing.
        /// </summary>
        public DetailsBackupMailFolder(string externalId, Folder mailFolder, Office365ChangeType action, 
            ProtectedObjectDetails parent = null, ProtectedObjectDetails lastVersion = null)
        {
            ExternalId = externalId;
            MailFolder = mailFolder;
            Action = action;
            Parent = parent;
            LastVersion = lastVersion;
        }
        
        public string ExternalId { get; }
        
        public Folder MailFolder { get; }
        
        public ProtectedObjectDetails Parent { get; }
        
        public ProtectedObjectDetails LastVersion { get; }
        
        public Office365ChangeType Action { get; }
    }
}

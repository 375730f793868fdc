/*
 * Outcome of backing up one mail folder: the folder, its external id and change type, whether it
 * was backed up, and the protected object records produced. All values are fixed at construction.
 */
using System.Collections.Generic;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using Microsoft.Exchange.WebServices.Data;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class ResultBackupMailFolder
    {
        public ResultBackupMailFolder(string externalId, Folder mailFolder, Office365ChangeType action, bool backup, 
            List<ProtectedObjectDetails> protectedObjects = null)
        {
            ExternalId = externalId;
            MailFolder = mailFolder;
            Action = action;
            BackedUp = backup;
            // Null becomes an empty list, so ProtectedObjects is never null.
            ProtectedObjects = protectedObjects ?? new List<ProtectedObjectDetails>();
        }
        
        public string ExternalId { get; }
        
        public Folder MailFolder { get; }
        
        public Office365ChangeType Action { get; }
        
        public bool BackedUp { get; }
        
        public List<ProtectedObjectDetails> ProtectedObjects { get; }
    }
}

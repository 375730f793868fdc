/*
 * Outcome of backing up one message. It mirrors the backup details and adds a backed-up flag, a
 * size and a temporary guid, in place of the metadata response. BackedUp is the only property that
 * can change after construction.
 */
using JalveBex.Core.Office365.Enums;
using System;
using System.Collections.Generic;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Teams;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class ResultBackupMessage
    {
        public ResultBackupMessage(EmailMessage message, Office365ChangeType action, bool backup, long size,
            List<AttachmentInformation> attachmentsInformation = null, string tempGuid = null, Exception exception=null,
            TeamsEmail teamsEmail = null, string parentGuid = null, Microsoft.Graph.ChatMessage teamsChatMessage = null,
            List<string> attachmentsNames = null)
        {
            EmailMessage = message;
            Action = action;
            BackedUp = backup;
            TempGuid = tempGuid;
            Exception = exception;
            TeamsEmail = teamsEmail;
            ParentGuid = parentGuid;
            Size = size;
            // Attachment details fall back to an empty list. AttachmentsNames, on the next
            // assignment, keeps a null argument as null, so readers must check it before
            // enumerating.
            AttachmentsInformation = attachmentsInformation ?? new List<AttachmentInformation>();
            TeamsChatMessage = teamsChatMessage;
            AttachmentsNames = attachmentsNames;
        }
        
        public EmailMessage EmailMessage { get; }
        
        public Office365ChangeType Action { get; }
        
        /// <summary>
        /// Settable, unlike the other properties, so the flag can be changed after construction.
        /// </summary>
        public bool BackedUp { get; set; }
        
        public string TempGuid { get; }
        
        public Exception Exception { get; }
        
        public TeamsEmail TeamsEmail { get; }
        
        public string ParentGuid { get; }
        
        public long Size { get; }
        
        public Microsoft.Graph.ChatMessage TeamsChatMessage { get; }
        
        public List<string> AttachmentsNames { get; }
        
        public List<AttachmentInformation> AttachmentsInformation { get; }
    }
}

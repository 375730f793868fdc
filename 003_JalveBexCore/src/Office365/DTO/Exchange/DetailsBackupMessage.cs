/*
 * Carries what is known about one message queued for backup: the message or its Teams counterpart,
 * the change type, attachment details, ids, the metadata response, the calendar method and any
 * caught exception. Most values are set once in the constructor; only HasAttachment and
 * TeamsChatMessage can change afterwards.
 */
using JalveBex.Core.Office365.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Teams;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class DetailsBackupMessage
    {
        public DetailsBackupMessage(EmailMessage message, Office365ChangeType action, List<AttachmentInformation> attachmentsInformation = null,
            string guid = null, FileMetadataResponse metadataResponse = null, string messageCalendarMethod = null,
            Exception exception = null, TeamsEmail teamsEmail = null, string parentGuid = null, Microsoft.Graph.ChatMessage teamsChatMessage = null)
        {
            EmailMessage = message;
            Action = action;
            // Null is replaced by an empty list, so AttachmentsInformation is never null and can
            // be enumerated without a check.
            AttachmentsInformation = attachmentsInformation ?? new List<AttachmentInformation>();
            Guid = guid;
            MetadataResponse = metadataResponse;
            MessageCalendarMethod = messageCalendarMethod;
            Exception = exception;
            TeamsEmail = teamsEmail;
            ParentGuid = parentGuid;
            TeamsChatMessage = teamsChatMessage;
        }
        
        public TeamsEmail TeamsEmail { get; }
        
        public EmailMessage EmailMessage { get; }

        /// <summary>
        /// Read through the message on each access. It is null whenever EmailMessage is null.
        /// </summary>
        public Microsoft.Exchange.WebServices.Data.ItemId Id => EmailMessage?.Id;
        
        public Office365ChangeType Action { get; }
        
        public string Guid { get; }
        
        /// <summary>
        /// The only member with a JSON key. The constructor does not set it, so it stays false
        /// until assigned.
        /// </summary>
        [JsonProperty("hasAttachment")]
        public bool HasAttachment { get; set; }
        
        public List<AttachmentInformation> AttachmentsInformation { get; }
        
        public FileMetadataResponse MetadataResponse { get; }
        
        public string MessageCalendarMethod { get; }
        
        public Exception Exception { get; }
        
        public string ParentGuid { get; }

        public Microsoft.Graph.ChatMessage TeamsChatMessage { get; set; }
    }
}

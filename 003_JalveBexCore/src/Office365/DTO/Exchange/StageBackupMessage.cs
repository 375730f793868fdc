/*
 * Describes one message written to a staging file during backup. It implements IStageObject and
 * holds the message, change type, guids, stage file name, size, Teams data and attachment data.
 * All properties are fixed at construction.
 */
using System.Collections.Generic;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers.StageProviders;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using EmailMessage = JalveBex.Core.Office365.DTO.EWS.EmailMessage;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class StageBackupMessage : IStageObject
    {
        public StageBackupMessage(EmailMessage emailMessage, 
            Office365ChangeType action, bool backup, string guid, string versionGuid, string stageFilename,
            List<AttachmentInformation> attachmentsInformation = null, long size = 0, TeamsEmail teamsEmail = null,
            ChatMessage teamsChatMessage = null, List<string> attachmentNames = null)
        {
            EmailMessage = emailMessage;
            Action = action;
            BackedUp = backup;
            Guid = guid;
            VersionGuid = versionGuid;
            // size is 0 when the caller omits it.
            Size = size;
            TeamsEmail = teamsEmail;
            StageFilename = stageFilename;
            AttachmentsInformation = attachmentsInformation ?? new List<AttachmentInformation>();
            TeamsChatMessage = teamsChatMessage;
            // Unlike AttachmentsInformation, this keeps a null argument as null.
            AttachmentsNames = attachmentNames;
        }
        
        public EmailMessage EmailMessage { get; }
        
        public Office365ChangeType Action { get; }
        
        /// <summary>
        /// Casts the message id to ServiceId and reads its UniqueId. A null Id yields null, but a
        /// null EmailMessage throws.
        /// </summary>
        public string ExternalSourceId => ((ServiceId)EmailMessage.Id)?.UniqueId;
        
        public bool BackedUp { get; }

        public string Guid { get; }
        public string VersionGuid { get; }

        public long Size { get; }

        public string StageFilename { get; }

        public TeamsEmail TeamsEmail { get; }
        public ChatMessage TeamsChatMessage { get; }
        public List<string> AttachmentsNames { get; }
        public List<AttachmentInformation> AttachmentsInformation { get; }
    }
}

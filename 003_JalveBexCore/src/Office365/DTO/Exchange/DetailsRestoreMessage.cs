/*
 * Input for restoring one message: the last stored version record, the target mail folder id and
 * the calendar method. Only MessageCalendarMethod can be changed after construction.
 */
using JalveBex.Core.Selridor.DTO;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    public class DetailsRestoreMessage
    {
        public DetailsRestoreMessage(ProtectedObjectVersionListRecord lastVersion, string mailFolderId,
            string messageCalendarMethod)
        {
            LastVersion = lastVersion;
            MailFolderId = mailFolderId;
            MessageCalendarMethod = messageCalendarMethod;
        }
        
        public ProtectedObjectVersionListRecord LastVersion { get; }
        
        public string MailFolderId { get; }
        
        public string MessageCalendarMethod { get; set; }
    }
}

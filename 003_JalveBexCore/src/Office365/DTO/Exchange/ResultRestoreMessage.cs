using JalveBex.Core.Selridor.DTO;

namespace JalveBex.Core.Office365.DTO.Exchange
{
    /// <summary>
    /// Result of restoring one message, with the same data as the input plus a success flag.
    /// </summary>
    public class ResultRestoreMessage
    {
        public ResultRestoreMessage(ProtectedObjectVersionListRecord lastVersion, string mailFolderId,
            string messageCalendarMethod, bool restored)
        {
            LastVersion = lastVersion;
            MailFolderId = mailFolderId;
            MessageCalendarMethod = messageCalendarMethod;
            Restored = restored;
        }
        
        public ProtectedObjectVersionListRecord LastVersion { get; }
        
        public string MailFolderId { get; }
        
        public string MessageCalendarMethod { get; }
        
        public bool Restored { get; }
    }
}

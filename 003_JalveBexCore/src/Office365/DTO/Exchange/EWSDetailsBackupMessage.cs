using JalveBex.Core.Office365.Enums;
using Microsoft.Exchange.WebServices.Data;
using EmailMessage = JalveBex.Core.Office365.DTO.EWS.EmailMessage;

namespace JalveBex.Core.Office365.DTO.Exchange;

/// <summary>
/// A message to back up as EWS gave it: the properties the item was loaded with (the others stay
/// empty) and the folder it was read from.
/// </summary>
public class EWSDetailsBackupMessage : DetailsBackupMessage
{
    public EWSDetailsBackupMessage(Item item, string messageCalendarMethod = null)
        : base(ToEmailMessage(item), Office365ChangeType.Add, messageCalendarMethod: messageCalendarMethod)
    {
    }

    public string FolderName { get; set; }

    private static EmailMessage ToEmailMessage(Item item)
    {
        var email = item as Microsoft.Exchange.WebServices.Data.EmailMessage;
        return new EmailMessage
        {
            Id = item.Id,
            ParentFolderId = Read(() => item.ParentFolderId.UniqueId),
            DateTimeSent = Read(() => item.DateTimeSent),
            DateTimeReceived = Read(() => item.DateTimeReceived),
            LastModifiedTime = Read(() => item.LastModifiedTime),
            HasAttachments = Read(() => item.HasAttachments),
            Subject = Read(() => item.Subject),
            Size = Read(() => (long?)item.Size),
            From = Read(() => email?.From),
            ToRecipients = Read(() => email?.ToRecipients.Select(r => r.Address).ToList()),
            CcRecipients = Read(() => email?.CcRecipients.Select(r => r.Address).ToList()),
            BccRecipients = Read(() => email?.BccRecipients.Select(r => r.Address).ToList()),
        };
    }

    /// <summary>
    /// A property the item was not loaded with reads as empty.
    /// </summary>
    private static T Read<T>(Func<T> property)
    {
        try
        {
            return property();
        }
        catch (ServiceObjectPropertyException)
        {
            return default;
        }
    }
}

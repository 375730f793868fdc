using JalveBex.Core.Office365.DTO.Exchange;
using Microsoft.Exchange.WebServices.Data;
using Serilog;
using ChangeType = Microsoft.Exchange.WebServices.Data.ChangeType;

namespace JalveBex.Core.Office365.Infrastructure.Models;

/// <summary>
/// A message of a mail folder as the mailbox backup sees it: an EWS item change (<see cref="EwsItem"/>)
/// or a message of the Graph delta, with whether it was deleted. Ids are in the EWS form.
/// </summary>
public class MessageItem : EwsItem
{
    public MessageItem()
    {
    }

    public MessageItem(ILogger logger, ItemChange itemChange) : base(logger, itemChange)
    {
        IsDeleted = itemChange.ChangeType == ChangeType.Delete;
    }

    /// <summary>
    /// A created or changed message with the properties EWS read for it.
    /// </summary>
    public MessageItem(DetailsBackupMessage message, ChangeType change)
    {
        var email = message.EmailMessage;
        AdditionalData = new Dictionary<string, object>();
        Id = email.Id?.UniqueId;
        ParentFolderId = email.ParentFolderId;
        LastModifiedTime = email.LastModifiedTime;
        Subject = email.Subject;
        DateTimeReceived = email.DateTimeReceived;
        DateTimeSent = email.DateTimeSent;
        HasAttachments = email.HasAttachments;
        From = email.From?.Address;
        To = email.ToRecipients;
        Cc = email.CcRecipients;
        Bcc = email.BccRecipients;
        CalendarMethod = message.MessageCalendarMethod;
        ChangeType = change;
    }

    /// <summary>
    /// A message known only by its id, as a deleted one is.
    /// </summary>
    public MessageItem(string objectId, ChangeType change)
    {
        AdditionalData = new Dictionary<string, object>();
        Id = objectId;
        ChangeType = change;
        IsDeleted = change == ChangeType.Delete;
    }

    /// <summary>
    /// The end of a folder's changes: the synchronization state to continue from.
    /// </summary>
    public MessageItem(ChangeType change, string hashSyncState)
    {
        AdditionalData = new Dictionary<string, object>();
        ChangeType = change;
        HashSyncState = hashSyncState;
    }

    public bool IsDeleted { get; set; }

    public string? HashSyncState { get; }
}

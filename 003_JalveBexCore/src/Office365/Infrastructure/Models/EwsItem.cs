/*
 * Turns an EWS sync change into a flat message model holding id, change type, parent folder,
 * timestamps, subject and addresses. Deletions keep only the id and change type. Other changes are
 * read as an email message, and each message field is copied through GetItemField, so one
 * unreadable field is logged and left at its default instead of failing the whole item.
 */
using JalveBex.Core.Infrastructure.Extensions;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Serilog;
using ChangeType = Microsoft.Exchange.WebServices.Data.ChangeType;

namespace JalveBex.Core.Office365.Infrastructure.Models;

public class EwsItem : Entity
{
    public new string? ParentFolderId { get; init; }
    public DateTime LastModifiedTime { get; set; }
    public string? Subject { get; set; }
    public DateTime? DateTimeCreated { get; set; }
    public DateTime? DateTimeReceived { get; set; }
    public DateTime? DateTimeSent { get; set; }
    public ChangeType ChangeType { get; set; }
    public bool HasAttachments { get; set; }
    public string? From { get; set; }
    public List<string>? To { get; set; }
    public List<string>? Cc { get; set; }
    public List<string>? Bcc { get; set; }
    public string? CalendarMethod { get; set; }

    public EwsItem()
    {
        ParentFolderId = string.Empty;
    }

    public EwsItem(ILogger logger, ItemChange itemChange)
    {
        AdditionalData = new Dictionary<string, object>();
        Id = itemChange.ItemId.UniqueId;
        ChangeType = itemChange.ChangeType;

        // Если объект был удален, то не заполняем остальные поля, только Id
        if (itemChange.ChangeType == ChangeType.Delete)
        {
            ParentFolderId = string.Empty;
            return;
        }

        // These two reads sit outside GetItemField, so a failure here leaves the constructor with
        // an exception.
        ParentFolderId = itemChange.Item.ParentFolderId.UniqueId;
        LastModifiedTime = itemChange.Item.LastModifiedTime;
        // A direct cast: an item that is not an EmailMessage throws InvalidCastException here.
        var email = (EmailMessage)itemChange.Item;

        HasAttachments = GetItemField(logger, email, e => e.HasAttachments);
        DateTimeCreated = GetItemField(logger, email, e => e.DateTimeCreated);
        DateTimeReceived = GetItemField(logger, email, e => e.DateTimeReceived);
        DateTimeSent = GetItemField(logger, email, e => e.DateTimeSent);
        Subject = GetItemField(logger, email, e => e.Subject);
        From = GetItemField(logger, email, e => e.From?.Address);
        // A null recipient collection gives a null list, not an empty one.
        To = GetItemField(logger, email, e => e.ToRecipients?.Select(s => s.Address).ToList());
        Cc = GetItemField(logger, email, e => e.CcRecipients?.Select(s => s.Address).ToList());
        Bcc = GetItemField(logger, email, e => e.BccRecipients?.Select(s => s.Address).ToList());
    }

    /// <summary>
    /// On any exception this logs a warning and returns default: null for strings, lists and dates,
    /// false for HasAttachments.
    /// </summary>
    private T? GetItemField<T>(ILogger logger, EmailMessage email, Func<EmailMessage, T?> fieldFunc)
    {
        try
        {
            return fieldFunc(email);
        }
        catch (Exception e)
        {
            logger.WarningWithSource(e, "Can't get field value", nameof(EwsItem), nameof(GetItemField));
            return default;
        }
    }
}

// Replacement for Microsoft.Exchange.WebServices (not served here): only the members the agent calls, written from its callers.
// Items of a mailbox: messages (and meeting messages), appointments, contact groups; bind, save, update, delete.
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data;

public enum ConflictResolutionMode
{
    AlwaysOverwrite,
}

public enum SendInvitationsOrCancellationsMode
{
    SendToNone,
}

public enum DeleteMode
{
    HardDelete,
}

public class Item : ServiceObject
{
    public Item(ExchangeService service)
        : base(service)
    {
    }

    internal override string WireType => "Item";

    public ItemId Id => GetOrDefault<ItemId>("Id");

    public FolderId ParentFolderId => Get<FolderId>("ParentFolderId");

    public string Subject => Get<string>("Subject");

    public MessageBody Body
    {
        get => Get<MessageBody>("Body");
        set => Set("Body", value);
    }

    public MimeContent MimeContent
    {
        get => Get<MimeContent>("MimeContent");
        set => Set("MimeContent", value);
    }

    public DateTime DateTimeCreated => Get<DateTime>("DateTimeCreated");

    public DateTime DateTimeReceived => Get<DateTime>("DateTimeReceived");

    public DateTime DateTimeSent => Get<DateTime>("DateTimeSent");

    public DateTime LastModifiedTime => Get<DateTime>("LastModifiedTime");

    public string LastModifiedName => Get<string>("LastModifiedName");

    public string DisplayTo => Get<string>("DisplayTo");

    public int Size => Get<int>("Size");

    public bool HasAttachments => Get<bool>("HasAttachments");

    public bool IsUnmodified => Get<bool>("IsUnmodified");

    public AttachmentCollection Attachments => GetCollection<AttachmentCollection>("Attachments");

    public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value)
    {
        SetExtended(extendedPropertyDefinition, value);
    }

    public static Task<Item> Bind(ExchangeService service, ItemId id)
    {
        return Bind(service, id, PropertySet.FirstClassProperties);
    }

    public static async Task<Item> Bind(ExchangeService service, ItemId id, PropertySet propertySet)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(id);
        return FromWire(service, await service.GetItemAsync(id, propertySet).ConfigureAwait(false));
    }

    private protected static async Task<T> Bind<T>(ExchangeService service, ItemId id, PropertySet propertySet)
        where T : Item
    {
        var item = await Bind(service, id, propertySet).ConfigureAwait(false);
        return item as T ?? throw new ServiceLocalException(
            $"The item type returned by the service ({item.GetType().Name}) isn't compatible with the requested item type ({typeof(T).Name}).");
    }

    /// <summary>Creates the item in the folder (from its MIME content, or from the properties set on it).</summary>
    public async Task Save(FolderId parentFolderId)
    {
        ArgumentNullException.ThrowIfNull(parentFolderId);
        if (!IsNew)
        {
            throw new InvalidOperationException("This operation can't be performed because this service object already has an ID. To update this service object, use the Update() method instead.");
        }

        var request = new JsonObject
        {
            ["savedItemFolderId"] = parentFolderId.ToWire(),
            ["item"] = new JsonObject { ["type"] = WireType, ["props"] = ChangesToWire() },
        };
        var response = await Service.Wire.CallSingleAsync("CreateItem", request).ConfigureAwait(false);
        ClearChanges();
        LoadFromWire(response["item"]?.AsObject() ?? new JsonObject());
    }

    public Task Update(ConflictResolutionMode conflictResolutionMode)
    {
        return UpdateCore(conflictResolutionMode, null);
    }

    private protected async Task UpdateCore(ConflictResolutionMode conflictResolutionMode, SendInvitationsOrCancellationsMode? sendMode)
    {
        if (IsNew)
        {
            throw new ServiceLocalException("This operation can't be performed because this service object doesn't have an Id.");
        }

        var request = new JsonObject
        {
            ["itemId"] = Id.UniqueId,
            ["conflictResolution"] = conflictResolutionMode.ToString(),
            ["sendInvitationsOrCancellations"] = sendMode?.ToString(),
            ["item"] = new JsonObject { ["type"] = WireType, ["props"] = ChangesToWire() },
        };
        var response = await Service.Wire.CallSingleAsync("UpdateItem", request).ConfigureAwait(false);
        ClearChanges();
        LoadFromWire(response["item"]?.AsObject() ?? new JsonObject());
    }

    public async Task Delete(DeleteMode deleteMode)
    {
        if (IsNew)
        {
            throw new ServiceLocalException("This operation can't be performed because this service object doesn't have an Id.");
        }

        var request = new JsonObject
        {
            ["itemIds"] = new JsonArray(JsonValue.Create(Id.UniqueId)),
            ["deleteMode"] = deleteMode.ToString(),
        };
        await Service.Wire.CallSingleAsync("DeleteItem", request).ConfigureAwait(false);
    }

    /// <summary>An item of the class the service names.</summary>
    internal static Item FromWire(ExchangeService service, JsonObject wire)
    {
        // Any other type name, such as a contact or a task, gives a plain Item here. The library
        // builds its own class for those kinds of items.
        Item item = (string)wire["type"] switch
        {
            "EmailMessage" => new EmailMessage(service),
            "MeetingRequest" => new MeetingRequest(service),
            "MeetingCancellation" => new MeetingCancellation(service),
            "MeetingResponse" => new MeetingResponse(service),
            "Appointment" => new Appointment(service),
            "ContactGroup" => new ContactGroup(service),
            _ => new Item(service),
        };
        item.LoadFromWire(wire);
        return item;
    }
}

public class EmailMessage : Item
{
    public EmailMessage(ExchangeService service)
        : base(service)
    {
    }

    internal override string WireType => "EmailMessage";

    public EmailAddress From => Get<EmailAddress>("From");

    public EmailAddressCollection ToRecipients => Get<EmailAddressCollection>("ToRecipients");

    public EmailAddressCollection CcRecipients => Get<EmailAddressCollection>("CcRecipients");

    public EmailAddressCollection BccRecipients => Get<EmailAddressCollection>("BccRecipients");

    public static new Task<EmailMessage> Bind(ExchangeService service, ItemId id, PropertySet propertySet)
    {
        return Bind<EmailMessage>(service, id, propertySet);
    }
}

public sealed class MeetingRequest : EmailMessage
{
    public MeetingRequest(ExchangeService service)
        : base(service)
    {
    }

    internal override string WireType => "MeetingRequest";
}

public sealed class MeetingCancellation : EmailMessage
{
    public MeetingCancellation(ExchangeService service)
        : base(service)
    {
    }

    internal override string WireType => "MeetingCancellation";
}

public sealed class MeetingResponse : EmailMessage
{
    public MeetingResponse(ExchangeService service)
        : base(service)
    {
    }

    internal override string WireType => "MeetingResponse";
}

public sealed class Appointment : Item
{
    public Appointment(ExchangeService service)
        : base(service)
    {
    }

    internal override string WireType => "Appointment";

    public AttendeeCollection RequiredAttendees => GetCollection<AttendeeCollection>("RequiredAttendees");

    public AttendeeCollection OptionalAttendees => GetCollection<AttendeeCollection>("OptionalAttendees");

    public AttendeeCollection Resources => GetCollection<AttendeeCollection>("Resources");

    public static new Task<Appointment> Bind(ExchangeService service, ItemId id, PropertySet propertySet)
    {
        return Bind<Appointment>(service, id, propertySet);
    }

    public Task Update(ConflictResolutionMode conflictResolutionMode, SendInvitationsOrCancellationsMode sendInvitationsOrCancellationsMode)
    {
        return UpdateCore(conflictResolutionMode, sendInvitationsOrCancellationsMode);
    }
}

/// <summary>A private distribution list in a contacts folder.</summary>
public sealed class ContactGroup : Item
{
    public ContactGroup(ExchangeService service)
        : base(service)
    {
    }

    internal override string WireType => "ContactGroup";

    public string DisplayName
    {
        get => Get<string>("DisplayName");
        set => Set("DisplayName", value);
    }

    public GroupMemberCollection Members => GetCollection<GroupMemberCollection>("Members");
}

// Replacement for Microsoft.Exchange.WebServices (not served here): only the members the agent calls, written from its callers.
// Addresses, bodies, MIME content, attachments, attendees and group members, and the collections that hold them.
// A collection that was loaded is written back whole when changed; one that was not loaded is written as what was
// added to it (Append), or whole once it was cleared (Replace).
using System.Collections;
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data;

internal enum CollectionChange
{
    None,
    Append,
    Replace,
}

internal interface ITrackedCollection
{
    CollectionChange Mode { get; }

    JsonObject ToWire();

    void MarkLoaded();
}

/// <summary>The list behind a collection property and what was done to it since it was loaded.</summary>
internal sealed class Tracker<T>
{
    public readonly List<T> Items = new();
    private bool _loaded;

    public CollectionChange Mode { get; private set; }

    public void Add(T item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Items.Add(item);
        Mode = _loaded || Mode == CollectionChange.Replace ? CollectionChange.Replace : CollectionChange.Append;
    }

    public void Clear()
    {
        Items.Clear();
        Mode = CollectionChange.Replace;
    }

    public void MarkLoaded()
    {
        _loaded = true;
        Mode = CollectionChange.None;
    }

    public JsonObject ToWire(Func<T, JsonObject> itemToWire) => new()
    {
        ["mode"] = (Mode == CollectionChange.None ? CollectionChange.Replace : Mode).ToString(),
        ["values"] = new JsonArray(Items.Select(i => (JsonNode)itemToWire(i)).ToArray()),
    };
}

public class EmailAddress
{
    public EmailAddress()
    {
    }

    public EmailAddress(string name, string smtpAddress)
    {
        Name = name;
        Address = smtpAddress;
    }

    public string Name { get; set; }

    public string Address { get; set; }

    /// <summary>
    /// With no routing type, this gives the address alone or the name followed by the address in
    /// angle brackets; a name with a null address gives "Name &lt;&gt;" here, whereas the EWS
    /// Managed API returns an empty string whenever Address is empty and puts the routing type
    /// before the address when one is set.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Name) ? Address ?? string.Empty : $"{Name} <{Address}>";

    internal JsonObject ToWire() => new() { ["name"] = Name, ["address"] = Address };

    internal static EmailAddress FromWire(JsonObject wire) => new((string)wire["name"], (string)wire["address"]);
}

public sealed class EmailAddressCollection : IEnumerable<EmailAddress>, ITrackedCollection
{
    private readonly Tracker<EmailAddress> _tracker = new();

    /// <summary>
    /// Only Count, Add and enumeration are offered; the EWS Managed API collection also has an
    /// indexer, Clear and Remove.
    /// </summary>
    public int Count => _tracker.Items.Count;


    public void Add(EmailAddress address) => _tracker.Add(address);

    public IEnumerator<EmailAddress> GetEnumerator() => _tracker.Items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    CollectionChange ITrackedCollection.Mode => _tracker.Mode;

    JsonObject ITrackedCollection.ToWire() => _tracker.ToWire(i => i.ToWire());

    void ITrackedCollection.MarkLoaded() => _tracker.MarkLoaded();

    internal static EmailAddressCollection FromWire(JsonArray wire)
    {
        var collection = new EmailAddressCollection();
        foreach (var node in wire)
        {
            collection._tracker.Items.Add(EmailAddress.FromWire(node.AsObject()));
        }

        collection._tracker.MarkLoaded();
        return collection;
    }
}

/// <summary>
/// Only Name and Address are carried here; the EWS Managed API Attendee also has ResponseType and
/// LastResponseTime and constructors that take an SMTP address.
/// </summary>
public sealed class Attendee : EmailAddress
{
    public Attendee()
    {
    }
}

public sealed class AttendeeCollection : IEnumerable<Attendee>, ITrackedCollection
{
    private readonly Tracker<Attendee> _tracker = new();

    public int Count => _tracker.Items.Count;


    public void Add(Attendee attendee) => _tracker.Add(attendee);

    public IEnumerator<Attendee> GetEnumerator() => _tracker.Items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    CollectionChange ITrackedCollection.Mode => _tracker.Mode;

    JsonObject ITrackedCollection.ToWire() => _tracker.ToWire(i => i.ToWire());

    void ITrackedCollection.MarkLoaded() => _tracker.MarkLoaded();

    internal static AttendeeCollection FromWire(JsonArray wire)
    {
        var collection = new AttendeeCollection();
        foreach (var node in wire)
        {
            collection._tracker.Items.Add(new Attendee { Name = (string)node["name"], Address = (string)node["address"] });
        }

        collection._tracker.MarkLoaded();
        return collection;
    }
}

/// <summary>A member of a contact group.</summary>
public sealed class GroupMember
{
    public GroupMember(EmailAddress addressInformation)
    {
        AddressInformation = addressInformation ?? throw new ArgumentNullException(nameof(addressInformation));
    }

    public GroupMember(string name, string smtpAddress)
        : this(new EmailAddress(name, smtpAddress))
    {
    }

    public EmailAddress AddressInformation { get; }
}

public sealed class GroupMemberCollection : IEnumerable<GroupMember>, ITrackedCollection
{
    private readonly Tracker<GroupMember> _tracker = new();

    public int Count => _tracker.Items.Count;


    public void Add(GroupMember member) => _tracker.Add(member);

    public void AddRange(IEnumerable<GroupMember> members)
    {
        ArgumentNullException.ThrowIfNull(members);
        foreach (var member in members)
        {
            _tracker.Add(member);
        }
    }

    public void Clear() => _tracker.Clear();

    public IEnumerator<GroupMember> GetEnumerator() => _tracker.Items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    CollectionChange ITrackedCollection.Mode => _tracker.Mode;

    JsonObject ITrackedCollection.ToWire() => _tracker.ToWire(i => i.AddressInformation.ToWire());

    void ITrackedCollection.MarkLoaded() => _tracker.MarkLoaded();

    internal static GroupMemberCollection FromWire(JsonArray wire)
    {
        var collection = new GroupMemberCollection();
        foreach (var node in wire)
        {
            collection._tracker.Items.Add(new GroupMember(EmailAddress.FromWire(node.AsObject())));
        }

        collection._tracker.MarkLoaded();
        return collection;
    }
}

public sealed class MessageBody
{
    /// <summary>An HTML body.</summary>
    public MessageBody(string text)
    {
        Text = text;
    }

    public string Text { get; set; }

    internal string BodyTypeName { get; set; } = "HTML";

}

/// <summary>The whole item as MIME (RFC 5322) bytes.</summary>
public sealed class MimeContent
{
    public MimeContent(string characterSet, byte[] content)
    {
        CharacterSet = characterSet;
        Content = content;
    }

    public string CharacterSet { get; set; }

    public byte[] Content { get; set; }
}

/// <summary>An attachment of an item (a file, or another kind such as an attached item).</summary>
public class Attachment
{
    internal Attachment()
    {
    }

    internal string Id { get; set; }

    internal string Kind { get; set; } = "Item";

    public string Name { get; set; }

    public string ContentType { get; set; }

    public string ContentId { get; set; }

    public bool IsInline { get; set; }

    public int Size { get; internal set; }

    internal virtual JsonObject ToWire() => new()
    {
        ["kind"] = Kind,
        ["id"] = Id,
        ["name"] = Name,
        ["contentType"] = ContentType,
        ["contentId"] = ContentId,
        ["isInline"] = IsInline,
        ["size"] = Size,
    };
}

public sealed class FileAttachment : Attachment
{
    internal FileAttachment()
    {
        Kind = "File";
    }

    /// <summary>The bytes of a file attachment added here (attachments read from the service carry none).</summary>
    public byte[] Content { get; internal set; }

    internal override JsonObject ToWire()
    {
        var wire = base.ToWire();
        if (Content != null)
        {
            wire["content"] = Convert.ToBase64String(Content);
        }

        return wire;
    }
}

/// <summary>An attachment that links to a file kept elsewhere (OneDrive, SharePoint) instead of holding it.</summary>
public sealed class ReferenceAttachment : Attachment
{
    internal ReferenceAttachment()
    {
        Kind = "Reference";
    }
}

public sealed class AttachmentCollection : IEnumerable<Attachment>, ITrackedCollection
{
    private readonly Tracker<Attachment> _tracker = new();

    public int Count => _tracker.Items.Count;


    public FileAttachment AddFileAttachment(string name, byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Size is filled from the byte count at once; in the EWS Managed API a newly added
        // attachment reports a Size of 0 until it has been saved and read back from the service.
        var attachment = new FileAttachment { Name = name, Content = content, Size = content.Length };
        _tracker.Add(attachment);
        return attachment;
    }

    public void Clear() => _tracker.Clear();

    public IEnumerator<Attachment> GetEnumerator() => _tracker.Items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    CollectionChange ITrackedCollection.Mode => _tracker.Mode;

    JsonObject ITrackedCollection.ToWire() => _tracker.ToWire(i => i.ToWire());

    void ITrackedCollection.MarkLoaded() => _tracker.MarkLoaded();

    internal static AttachmentCollection FromWire(JsonArray wire)
    {
        var collection = new AttachmentCollection();
        foreach (var node in wire)
        {
            var kind = (string)node["kind"] ?? "File";
            Attachment attachment = kind switch
            {
                "File" => new FileAttachment(),
                "Reference" => new ReferenceAttachment(),
                _ => new Attachment { Kind = kind },
            };
            attachment.Id = (string)node["id"];
            attachment.Name = (string)node["name"];
            attachment.ContentType = (string)node["contentType"];
            attachment.ContentId = (string)node["contentId"];
            attachment.IsInline = (bool?)node["isInline"] ?? false;
            attachment.Size = (int?)node["size"] ?? 0;
            collection._tracker.Items.Add(attachment);
        }

        collection._tracker.MarkLoaded();
        return collection;
    }
}

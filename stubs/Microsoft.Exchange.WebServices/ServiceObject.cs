// Replacement for Microsoft.Exchange.WebServices (not served here): only the members the agent calls, written from its callers.
// The property bag shared by items and folders: a property can be read only once the service returned it or the caller set it.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data;

/// <summary>
/// Keeps property values by name. LoadFromWire fills them through Wire.Parse and clears their
/// changed marks, Set stores a value and marks it changed, and Get throws until a property has been
/// loaded or set. ChangesToWire gathers the marked values, every collection whose mode is not None,
/// and the queued extended properties (sent in Append mode) into one JSON object. ClearChanges then
/// resets the marks, the queued extended values and the collection modes, so it belongs after a
/// successful write.
/// </summary>
public abstract class ServiceObject
{
    private readonly Dictionary<string, object> _values = new(StringComparer.Ordinal);
    private readonly HashSet<string> _changed = new(StringComparer.Ordinal);
    private readonly Dictionary<ExtendedPropertyDefinition, object> _extendedSet = new();

    protected ServiceObject(ExchangeService service)
    {
        Service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public ExchangeService Service { get; }

    /// <summary>
    /// An Id entry that holds null still counts as not new here, while the EWS Managed API treats a
    /// null or invalid id as new.
    /// </summary>
    internal bool IsNew => !_values.ContainsKey("Id");

    internal T Get<T>(string name)
    {
        if (_values.TryGetValue(name, out var value))
        {
            return (T)value;
        }

        throw new ServiceObjectPropertyException(IsNew
            ? "You must assign this property before you can read its value."
            : "You must load or assign this property before you can read its value.", name);
    }

    internal T GetOrDefault<T>(string name) => _values.TryGetValue(name, out var value) ? (T)value : default;

    internal bool Has(string name) => _values.ContainsKey(name);

    internal void Set(string name, object value)
    {
        _values[name] = value;
        _changed.Add(name);
    }

    /// <summary>A collection property: the loaded one, or an empty one that records what is added to it.</summary>
    internal T GetCollection<T>(string name) where T : class, ITrackedCollection, new()
    {
        if (_values.TryGetValue(name, out var value))
        {
            return (T)value;
        }

        var collection = new T();
        _values[name] = collection;
        return collection;
    }

    internal void SetExtended(ExtendedPropertyDefinition definition, object value)
    {
        ArgumentNullException.ThrowIfNull(definition);
        _extendedSet[definition] = value;
    }

    /// <summary>Takes the properties the service returned (and forgets local changes to them).</summary>
    internal void LoadFromWire(JsonObject wire)
    {
        if (wire["props"] is not JsonObject props)
        {
            return;
        }

        foreach (var (name, node) in props)
        {
            _values[name] = Wire.Parse(this, name, node);
            _changed.Remove(name);
        }
    }

    /// <summary>The properties to write: those set since the last load, and collections that were changed.</summary>
    internal JsonObject ChangesToWire()
    {
        var props = new JsonObject();
        foreach (var name in _changed)
        {
            props[name] = Wire.Format(_values[name]);
        }

        foreach (var (name, value) in _values)
        {
            if (value is ITrackedCollection { Mode: not CollectionChange.None } collection && !props.ContainsKey(name))
            {
                props[name] = collection.ToWire();
            }
        }

        if (_extendedSet.Count > 0)
        {
            props["ExtendedProperties"] = new JsonObject
            {
                ["mode"] = "Append",
                ["values"] = new JsonArray(_extendedSet.Select(e => (JsonNode)Wire.FormatExtended(e.Key, e.Value)).ToArray()),
            };
        }

        return props;
    }

    internal void ClearChanges()
    {
        _changed.Clear();
        _extendedSet.Clear();
        foreach (var collection in _values.Values.OfType<ITrackedCollection>())
        {
            collection.MarkLoaded();
        }
    }

    internal abstract string WireType { get; }
}

/// <summary>Conversions between property values and the JSON of the wire.</summary>
internal static class Wire
{
    public static object Parse(ServiceObject owner, string name, JsonNode node)
    {
        if (node == null)
        {
            return null;
        }

        switch (name)
        {
            case "Id":
                return owner is Folder ? new FolderId((string)node) : new ItemId((string)node);
            case "ParentFolderId":
                return new FolderId((string)node);
            case "DateTimeCreated":
            case "DateTimeReceived":
            case "DateTimeSent":
            case "LastModifiedTime":
                var utc = DateTime.Parse((string)node, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), owner.Service.TimeZone);
            case "Size":
            case "TotalCount":
                return (int)node;
            case "HasAttachments":
            case "IsUnmodified":
                return (bool)node;
            case "Body":
                return new MessageBody((string)node["text"]) { BodyTypeName = (string)node["bodyType"] ?? "HTML" };
            case "MimeContent":
                return new MimeContent((string)node["charset"], Convert.FromBase64String((string)node["content"] ?? string.Empty));
            case "From":
                return EmailAddress.FromWire(node.AsObject());
            case "ToRecipients":
            case "CcRecipients":
            case "BccRecipients":
                return EmailAddressCollection.FromWire(node.AsArray());
            case "RequiredAttendees":
            case "OptionalAttendees":
            case "Resources":
                return AttendeeCollection.FromWire(node.AsArray());
            case "Members":
                return GroupMemberCollection.FromWire(node.AsArray());
            case "Attachments":
                return AttachmentCollection.FromWire(node.AsArray());
            case "ExtendedProperties":
                return node.AsArray().Select(e => e.AsObject()).ToDictionary(
                    e => new ExtendedPropertyDefinition((int)e["tag"], Enum.Parse<MapiPropertyType>((string)e["type"])),
                    e => ParseExtended(Enum.Parse<MapiPropertyType>((string)e["type"]), e["value"]));
            case "WellKnownFolderName":
                return Enum.TryParse<WellKnownFolderName>((string)node, out var wellKnown) ? (object)wellKnown : null;
            // Any other property name is read back as a plain string, whereas the EWS Managed API
            // types each value by its property definition.
            default:
                return (string)node;
        }
    }

    public static JsonNode Format(object value) => value switch
    {
        null => null,
        string s => JsonValue.Create(s),
        bool b => JsonValue.Create(b),
        int i => JsonValue.Create(i),
        DateTime d => JsonValue.Create(d.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)),
        ServiceId id => JsonValue.Create(id.UniqueId),
        MessageBody body => new JsonObject { ["bodyType"] = body.BodyTypeName, ["text"] = body.Text },
        MimeContent mime => new JsonObject { ["charset"] = mime.CharacterSet, ["content"] = Convert.ToBase64String(mime.Content ?? []) },
        EmailAddress address => address.ToWire(),
        ITrackedCollection collection => collection.ToWire(),
        _ => JsonValue.Create(value.ToString()),
    };

    public static JsonObject FormatExtended(ExtendedPropertyDefinition definition, object value) => new()
    {
        ["tag"] = definition.Tag,
        ["type"] = definition.MapiType.ToString(),
        ["value"] = definition.MapiType switch
        {
            MapiPropertyType.Integer => JsonValue.Create(Convert.ToInt64(value, CultureInfo.InvariantCulture)),
            MapiPropertyType.Boolean => JsonValue.Create(Convert.ToBoolean(value, CultureInfo.InvariantCulture)),
            MapiPropertyType.Binary => JsonValue.Create(Convert.ToBase64String((byte[])value)),
            _ => JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture)),
        },
    };

    private static object ParseExtended(MapiPropertyType type, JsonNode value) => value == null ? null : type switch
    {
        MapiPropertyType.Integer => (int)(long)value,
        MapiPropertyType.Boolean => (bool)value,
        MapiPropertyType.Binary => Convert.FromBase64String((string)value),
        _ => (string)value,
    };
}

// Replacement for Microsoft.Exchange.WebServices (not served here): only the members the agent calls, written from its callers.
// Property definitions, schemas and property sets: which properties a request asks the service to return.
using System.Collections;
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data;

/// <summary>
/// Property definitions turn into JSON keys: a named property becomes its name, and an extended one
/// becomes an object of tag and type. A property set keeps a base set plus a list of extra
/// definitions. It skips duplicates, refuses additions when read-only, and writes named and
/// extended properties into separate arrays.
/// </summary>
public abstract class PropertyDefinitionBase
{
    internal abstract JsonNode ToWireKey();
}

/// <summary>A named first-class property; the name is the one used on the wire and by the item classes.</summary>
public sealed class PropertyDefinition : PropertyDefinitionBase
{
    internal PropertyDefinition(string name)
    {
        Name = name;
    }

    internal string Name { get; }

    internal override JsonNode ToWireKey() => JsonValue.Create(Name);

    public override string ToString() => Name;
}

/// <summary>
/// Only four MAPI types exist here, while the EWS Managed API's enumeration has many more, such as
/// SystemTime and Long.
/// </summary>
public enum MapiPropertyType
{
    Integer,
    String,
    Binary,
    Boolean,
}

/// <summary>A MAPI property by its tag.</summary>
public sealed class ExtendedPropertyDefinition : PropertyDefinitionBase
{
    public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType)
    {
        if (tag < 0 || tag > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(tag), "The extended property tag value must be in the range of 0 to 65,535.");
        }

        Tag = tag;
        MapiType = mapiType;
    }

    internal int Tag { get; }

    internal MapiPropertyType MapiType { get; }

    internal override JsonNode ToWireKey() => new JsonObject { ["tag"] = Tag, ["type"] = MapiType.ToString() };

    internal string Key => $"{Tag}:{MapiType}";

    public override bool Equals(object obj) => obj is ExtendedPropertyDefinition other && other.Tag == Tag && other.MapiType == MapiType;

    public override int GetHashCode() => HashCode.Combine(Tag, MapiType);
}

public static class ItemSchema
{
    public static readonly PropertyDefinition Id = new("Id");
    public static readonly PropertyDefinition Attachments = new("Attachments");
    public static readonly PropertyDefinition Body = new("Body");
    public static readonly PropertyDefinition DateTimeCreated = new("DateTimeCreated");
    public static readonly PropertyDefinition DateTimeReceived = new("DateTimeReceived");
    public static readonly PropertyDefinition DateTimeSent = new("DateTimeSent");
    public static readonly PropertyDefinition DisplayTo = new("DisplayTo");
    /// <summary>Asks for every extended property the item has.</summary>
    public static readonly PropertyDefinition ExtendedProperties = new("ExtendedProperties");
    public static readonly PropertyDefinition HasAttachments = new("HasAttachments");
    public static readonly PropertyDefinition IsUnmodified = new("IsUnmodified");
    public static readonly PropertyDefinition ItemClass = new("ItemClass");
    public static readonly PropertyDefinition LastModifiedName = new("LastModifiedName");
    public static readonly PropertyDefinition LastModifiedTime = new("LastModifiedTime");
    public static readonly PropertyDefinition MimeContent = new("MimeContent");
    public static readonly PropertyDefinition ParentFolderId = new("ParentFolderId");
    public static readonly PropertyDefinition Subject = new("Subject");
}

public static class EmailMessageSchema
{
    public static readonly PropertyDefinition From = new("From");
    public static readonly PropertyDefinition ToRecipients = new("ToRecipients");
    public static readonly PropertyDefinition CcRecipients = new("CcRecipients");
    public static readonly PropertyDefinition BccRecipients = new("BccRecipients");
}

public static class AppointmentSchema
{
    public static readonly PropertyDefinition RequiredAttendees = new("RequiredAttendees");
}

public static class ContactGroupSchema
{
    public static readonly PropertyDefinition DisplayName = new("DisplayName");
}

public static class FolderSchema
{
    public static readonly PropertyDefinition DisplayName = new("DisplayName");
    public static readonly PropertyDefinition FolderClass = new("FolderClass");
}

public enum BasePropertySet
{
    /// <summary>Only the id.</summary>
    IdOnly,

    /// <summary>Every first-class property (not the MIME content, not the extended properties).</summary>
    FirstClassProperties,
}

public sealed class PropertySet : IEnumerable<PropertyDefinitionBase>
{
    private readonly List<PropertyDefinitionBase> _additional = new();
    private readonly bool _readOnly;

    public static readonly PropertySet IdOnly = new(BasePropertySet.IdOnly, true);

    public static readonly PropertySet FirstClassProperties = new(BasePropertySet.FirstClassProperties, true);

    private PropertySet(BasePropertySet basePropertySet, bool readOnly)
    {
        BasePropertySet = basePropertySet;
        _readOnly = readOnly;
    }

    /// <summary>The id and nothing else, until properties are added.</summary>
    public PropertySet()
        : this(BasePropertySet.IdOnly, false)
    {
    }

    public PropertySet(BasePropertySet basePropertySet)
        : this(basePropertySet, false)
    {
    }

    /// <summary>The id and the given properties.</summary>
    public PropertySet(params PropertyDefinitionBase[] additionalProperties)
        : this(BasePropertySet.IdOnly, (IEnumerable<PropertyDefinitionBase>)additionalProperties)
    {
    }

    /// <summary>The id and the given properties.</summary>
    public PropertySet(IEnumerable<PropertyDefinitionBase> additionalProperties)
        : this(BasePropertySet.IdOnly, additionalProperties)
    {
    }

    public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        : this(basePropertySet, (IEnumerable<PropertyDefinitionBase>)additionalProperties)
    {
    }

    public PropertySet(BasePropertySet basePropertySet, IEnumerable<PropertyDefinitionBase> additionalProperties)
        : this(basePropertySet, false)
    {
        foreach (var property in additionalProperties ?? [])
        {
            Add(property);
        }
    }

    internal BasePropertySet BasePropertySet { get; }

    public static implicit operator PropertySet(BasePropertySet basePropertySet) => new(basePropertySet);

    public void Add(PropertyDefinitionBase property)
    {
        if (_readOnly)
        {
            throw new InvalidOperationException("This PropertySet is read-only and can't be modified.");
        }

        ArgumentNullException.ThrowIfNull(property);
        if (!_additional.Contains(property))
        {
            _additional.Add(property);
        }
    }

    public IEnumerator<PropertyDefinitionBase> GetEnumerator() => _additional.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Requests are described here as JSON, unlike the EWS Managed API, which sends SOAP XML to the
    /// service.
    /// </summary>
    internal JsonObject ToWire()
    {
        var props = new JsonArray();
        var extended = new JsonArray();
        foreach (var property in _additional)
        {
            if (property is ExtendedPropertyDefinition)
            {
                extended.Add(property.ToWireKey());
            }
            else
            {
                props.Add(property.ToWireKey());
            }
        }

        return new JsonObject { ["base"] = BasePropertySet.ToString(), ["props"] = props, ["extended"] = extended };
    }
}

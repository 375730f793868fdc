/*
 * Defines the base metadata of a service provider, made of its name and settings template, and a
 * name type that compares its wrapped strings.
 */
using System.Collections.Immutable;
using JalveBex.Core.Selridor.DTO.Request;

namespace JalveBex.Core.Feature;

public abstract class ServiceMetadata : IMetadata
{
    protected ServiceMetadata(ServiceName name, ImmutableArray<CustomParameterKeyRequest> settingsTemplate)
    {
        Name = name;
        SettingsTemplate = settingsTemplate;
    }

    public ServiceName Name { get; }
    public ImmutableArray<CustomParameterKeyRequest> SettingsTemplate { get; }
}

public readonly struct ServiceName : IEquatable<ServiceName>
{
    private readonly string _value;
    /// <summary>
    /// Uses ordinal, case-sensitive string equality, so names that differ only in case count as
    /// distinct in the scanner's duplicate check.
    /// </summary>
    public bool Equals(ServiceName other) => _value == other._value;

    public override bool Equals(object? obj) => obj is ServiceName other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(_value);
    public override string ToString() => _value;

    public static bool operator ==(ServiceName left, ServiceName right) => left.Equals(right);

    public static bool operator !=(ServiceName left, ServiceName right) => !left.Equals(right);

    /// <summary>
    /// A null value throws here, but default(ServiceName) skips this constructor and holds a null
    /// string.
    /// </summary>
    public ServiceName(string value)
    {
        _value = value ?? throw new ArgumentNullException(nameof(value), "Service name is missing");
    }
}

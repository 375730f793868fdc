/*
 * Base class for service-provider metadata, which the scanner creates through a public
 * parameterless constructor. Subclasses supply the service name, which the scanner checks for
 * duplicates, and a settings template of custom parameter keys.
 */
using System.Collections.Immutable;
using JalveBex.Core.Selridor.DTO.Request;

namespace JalveBex.Core.Infrastructure.Feature;

/// <summary>
/// Standard service metadata
/// </summary>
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

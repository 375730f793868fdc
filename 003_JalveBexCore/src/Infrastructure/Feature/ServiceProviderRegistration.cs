/*
 * Bundles a discovered service's registration with the feature registrations linked to it and the
 * version the scan ran with.
 */
using System.Collections.Immutable;

namespace JalveBex.Core.Infrastructure.Feature;

public sealed class ServiceProviderRegistration
{
    public ServiceProviderRegistration(Registration<ServiceMetadata> registration, ImmutableArray<Registration<FeatureMetadata>> features, Version version)
    {
        Registration = registration;
        Features = features;
        // Every registration from one scan carries the same version, taken from that scan call.
        Version = version;
    }

    public Registration<ServiceMetadata> Registration { get; }

    public ImmutableArray<Registration<FeatureMetadata>> Features { get; }
        
    /// <summary>
    /// Service assembly version
    /// </summary>
    public Version Version { get; }
}

using System.Collections.Immutable;
using JalveBex.Core.Selridor.DTO.Request;

namespace JalveBex.Core.Infrastructure.Feature;

/// <summary>
/// Standard feature metadata
/// </summary>
public abstract class FeatureMetadata : IMetadata
{
    /// <summary>
    /// Metadata is built by Scanner through a public parameterless constructor on the derived type,
    /// so derived classes must pass fixed values here. The name is what Scanner compares when it
    /// rejects duplicate features under one service provider.
    /// </summary>
    protected FeatureMetadata(FeatureName name, string container, bool areParametersRequired, ImmutableArray<CustomParameterKeyRequest> customParameters)
    {
        Name = name;
        Container = container;
        AreParametersRequired = areParametersRequired;
        RequestParameterKeys = customParameters;
    }

    /// <summary>
    /// Contains required parameter keys which have to be included when executing a given feature
    /// </summary>
    public ImmutableArray<CustomParameterKeyRequest> RequestParameterKeys { get; }

    /// <summary>
    /// Request parameter keys are required for execution of a given feature
    /// </summary>
    public bool AreParametersRequired { get; }

    /// <summary>
    /// Name of the feature
    /// </summary>
    public FeatureName Name { get; }

    /// <summary>
    /// Name of the container which the feature is operating on
    /// </summary>
    public string Container { get; }
}

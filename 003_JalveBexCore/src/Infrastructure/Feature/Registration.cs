namespace JalveBex.Core.Infrastructure.Feature;

/// <summary>
/// Registration details for a feature or service
/// </summary>
/// <param name="type">Type of the feature or service</param>
/// <param name="metadata">Metadata of the feature or service</param>
public sealed class Registration<T>(Type type, T metadata) where T : IMetadata
{
    /// <summary>
    /// Type of the feature or service
    /// </summary>
    public Type Type { get; } = type;

    /// <summary>
    /// Feature or service metadata
    /// </summary>
    public T Metadata { get; } = metadata;
}

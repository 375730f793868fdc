using System.Reflection;

namespace JalveBex.Core.Infrastructure.Feature;

/// <summary>
/// Represents feature attribute
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class FeatureAttribute : Attribute
{
    /// <summary>
    /// Creates new instance of <see cref="FeatureAttribute"/>
    /// </summary>
    /// <param name="metadataType">Type of the metadata</param>
    /// <param name="serviceProviderType">Type of the service provider</param>
    public FeatureAttribute(Type metadataType, Type serviceProviderType)
    {
        if (metadataType == null)
            throw new ArgumentNullException(nameof(metadataType));
        // These checks run when the attribute is read through reflection. A bad type therefore
        // fails during scanning, not at compile time.
        if (!typeof(FeatureMetadata).IsAssignableFrom(metadataType))
            throw new ArgumentException($"Type {metadataType} is not a feature metadata type", nameof(metadataType));
        // Scanner creates metadata with Activator.CreateInstance, which needs a public
        // parameterless constructor, so the check is made up front.
        if (metadataType.GetConstructor(Type.EmptyTypes) == null)
            throw new ArgumentException($"Type {metadataType} does not have a public, parameterless constructor", nameof(metadataType));

        if (serviceProviderType == null)
            throw new ArgumentNullException(nameof(serviceProviderType));
        // The interface is looked up by its simple name only. Any interface named IServiceProvider
        // passes, whatever its namespace.
        if (serviceProviderType.GetInterface(nameof(IServiceProvider)) == null)
            throw new ArgumentException($"Type {serviceProviderType} is not a service provider type", nameof(serviceProviderType));

        MetadataType = metadataType;
        ServiceProviderType = serviceProviderType;
    }

    /// <summary>
    /// Creates new instance of <see cref="FeatureAttribute"/> for the named form,
    /// <c>[Feature(FeatureType = typeof(...), ServiceType = typeof(...))]</c>
    /// </summary>
    public FeatureAttribute()
    {
    }

    /// <summary>
    /// Type of the metadata
    /// </summary>
    public Type MetadataType { get; private set; }

    /// <summary>
    /// Type of the service provider
    /// </summary>
    public Type ServiceProviderType { get; private set; }

    /// <summary>
    /// Type of the metadata, as the named form sets it
    /// </summary>
    public Type FeatureType
    {
        get => MetadataType;
        set => MetadataType = value;
    }

    /// <summary>
    /// Type of the service provider, as the named form sets it
    /// </summary>
    public Type ServiceType
    {
        get => ServiceProviderType;
        set => ServiceProviderType = value;
    }
}

/*
 * Marks a class as a service provider and names its metadata type. The type is checked when the
 * attribute is constructed, so the scanner can later create the metadata from it.
 */
using System.Reflection;

namespace JalveBex.Core.Infrastructure.Feature;

[AttributeUsage(AttributeTargets.Class)]
public sealed class ServiceProviderAttribute : Attribute
{
    public ServiceProviderAttribute(Type metadataType)
    {
        if (metadataType == null)
            throw new ArgumentNullException(nameof(metadataType));
        if (!typeof(ServiceMetadata).IsAssignableFrom(metadataType))
            throw new ArgumentException($"Type {metadataType} is not a service metadata type", nameof(metadataType));
        // Required because the scanner creates the metadata with Activator.CreateInstance, which
        // needs a public parameterless constructor.
        if (metadataType.GetConstructor(Type.EmptyTypes) == null)
            throw new ArgumentException($"Type {metadataType} does not have a public, parameterless constructor", nameof(metadataType));

        MetadataType = metadataType;
    }
        
    public Type MetadataType { get; }
}

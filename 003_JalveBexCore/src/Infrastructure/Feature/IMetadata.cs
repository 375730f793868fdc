namespace JalveBex.Core.Infrastructure.Feature;

/// <summary>
/// Marks the metadata of a service, a feature or a protected object.
/// </summary>
public interface IMetadata
{
}

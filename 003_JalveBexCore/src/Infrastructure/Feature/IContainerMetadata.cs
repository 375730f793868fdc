/*
 * Read-only view of a container: its identifier and its display name.
 */
namespace JalveBex.Core.Infrastructure.Feature
{
    public interface IContainerMetadata
    {
        string Id { get; }
        string DisplayName { get; }
    }
}

namespace JalveBex.Core.Feature
{
    /// <summary>
    /// Identifies a container by a hash ID plus a name for display.
    /// </summary>
    public interface IContainerMetadata
    {
        /// <summary>
        /// Hash.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Name of the item.
        /// </summary>
        string DisplayName { get; }
    }
}

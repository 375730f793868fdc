namespace JalveBex.Core.Office365.Providers.StageProviders
{
    /// <summary>
    /// Common interface for building a iteration using stage linq extension
    /// to stage a batch of objects.
    /// </summary>
    public interface IStageObject
    {
        /// <summary>
        /// The attribute for the external source identifier of an entity.
        /// </summary>
        string ExternalSourceId { get; }

        /// <summary>
        /// Indicator of if the backup was uploaded correctly to CP.
        /// </summary>
        bool BackedUp { get; }

        /// <summary>
        /// The attribute for the Id of an entity.
        /// </summary>
        string Guid { get; }

        /// <summary>
        /// the attribute for the version id of an entity
        /// </summary>
        string VersionGuid { get; }

        /// <summary>
        /// Size of the scanned file
        /// </summary>
        long Size { get; }

        /// <summary>
        /// Name of the scanned file
        /// </summary>
        string StageFilename { get; }
    }
}

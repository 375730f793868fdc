/*
 * A staged backup item carrying its guids, size and optional stage file name. T must be a
 * reference type.
 */
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers.StageProviders;

namespace JalveBex.Core.DTO.Feature;

public record StageBackup<T>(T Item, Office365ChangeType Action, bool BackedUp, Func<T, string> ExternalIdSelector,
        string Guid, string VersionGuid, long Size = 0, string StageFilename = null)
    : IStageObject
    where T : class
{
    /// <summary>
    /// Evaluated on each read by invoking the selector on Item. It yields null if the selector is
    /// null.
    /// </summary>
    public string ExternalSourceId => ExternalIdSelector?.Invoke(Item);
}

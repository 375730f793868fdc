/*
 * Describes one item to back up, with its change type, protected-object guids, size and a
 * processing flag.
 */
using JalveBex.Core.DTO.Feature;
using JalveBex.Core.Office365.Enums;

namespace JalveBex.Core.DTO.Feature;

public record DetailsBackup<TSource>(TSource Item, Office365ChangeType Action, Func<TSource, string> ExternalIdSelector,
        string ProtectedObjectGuid, string ProtectedObjectVersionGuid, long Size = 0, bool ProcessingFile = true)
    : IExternalSource
{
    /// <summary>
    /// Runs the selector on Item at every read, with no caching. It is null when no selector was
    /// given.
    /// </summary>
    public string ExternalSourceId => ExternalIdSelector?.Invoke(Item);
}

/*
 * Wraps a source object with selector functions that compute its external id and optional
 * modification time on every read.
 */
namespace JalveBex.Core.DTO.Feature;

public record BackupItem<TSource>(TSource ItemSource, Func<TSource, string> ExternalIdSelector, Func<TSource, long> LastModificationDateSelector = null) : IExternalSource
{
    public string ExternalSourceId => ExternalIdSelector(ItemSource);

    /// <summary>
    /// Null when no date selector was given.
    /// </summary>
    public long? LastModificationTime => LastModificationDateSelector is null ? null : LastModificationDateSelector(ItemSource);
}

using System.Collections.Concurrent;
using JalveBex.Core.Selridor.DTO;

namespace JalveBex.Core.Office365.Features;

/// <summary>
/// What a backup run learned of its containers: whose items it has read from the source, and how
/// many items were found in each beyond its own listing (e.g. the occurrences of a series).
/// </summary>
public sealed class ContainersInformation
{
    private readonly ConcurrentDictionary<string, bool> _read = new();
    private readonly ConcurrentDictionary<string, int> _totals = new();

    public void IncrementTotal(ProtectedObjectDetails container, int count)
    {
        _totals.AddOrUpdate(container.Guid, count, (_, total) => total + count);
    }

    /// <summary>
    /// The container's items were listed from the source.
    /// </summary>
    public void SetRead(ProtectedObjectDetails container)
    {
        _read[container.Guid] = true;
    }

    public bool IsRead(ProtectedObjectDetails container)
    {
        return _read.ContainsKey(container.Guid);
    }
}

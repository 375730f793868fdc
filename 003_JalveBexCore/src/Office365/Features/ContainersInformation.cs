using System.Collections.Concurrent;
using JalveBex.Core.Selridor.DTO;

namespace JalveBex.Core.Office365.Features;

/// <summary>
/// What a backup run learned of its containers: whose items it has read from the source.
/// </summary>
public sealed class ContainersInformation
{
    private readonly ConcurrentDictionary<string, bool> _read = new();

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

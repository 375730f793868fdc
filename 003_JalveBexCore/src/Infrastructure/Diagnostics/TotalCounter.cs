namespace JalveBex.Core.Infrastructure.Diagnostics;

/// <summary>
/// Counter for total processed data
/// </summary>
/// <remarks>
/// Use nullable ints during constructor initalization, as properties defaults on the counter sub-object will print to agent log
/// with changed values breaking tests
/// </remarks>
public sealed class TotalCounter
{
    /// <summary>
    /// Null arguments become 0; Size is long so that large byte totals fit.
    /// </summary>
    public TotalCounter(long? size = null, int? objectCount = null, int? directoryCount = null)
    {
        this.Size = size ?? 0;
        this.ObjectCount = objectCount ?? 0;
        this.DirectoryCount = directoryCount ?? 0;
    }

    public long Size { get; }

    public int ObjectCount { get; }

    public int DirectoryCount { get; }
}

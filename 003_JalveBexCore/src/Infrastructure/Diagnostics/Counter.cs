namespace JalveBex.Core.Infrastructure.Diagnostics;

/// <summary>
/// Counter for general operation data
/// </summary>
/// <remarks>
/// Use nullable ints during constructor initalization, as properties defaults on the counter sub-object will print to agent log
/// with changed values breaking tests
/// </remarks>
public sealed class Counter
{
    /// <summary>
    /// Each null argument becomes 0, so unset fields start at zero.
    /// </summary>
    public Counter(
        int? successfulObjects = null,
        int? successfulDirectories = null,
        int? skippedObjects = null,
        long? skippedSize = null,
        int? skippedDirectories = null)
    {
        // Fields are immutable; updates create new instances through DiagnosticData.
        SuccessfulObjects = successfulObjects ?? 0;
        SuccessfulDirectories = successfulDirectories ?? 0;
        SkippedObjects = skippedObjects ?? 0;
        SkippedSize = skippedSize ?? 0;
        SkippedDirectories = skippedDirectories ?? 0;
    }

    public int SuccessfulObjects { get; }

    public int SuccessfulDirectories { get; }

    public int SkippedObjects { get; }

    public long SkippedSize { get; }

    public int SkippedDirectories { get; }
}

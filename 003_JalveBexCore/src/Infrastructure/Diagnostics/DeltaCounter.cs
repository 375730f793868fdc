namespace JalveBex.Core.Infrastructure.Diagnostics;

/// <summary>
/// Counter for open operation data from <see cref="TaskProgressSender"/>.
/// </summary>
/// <remarks>For use as a part of the <see cref="DiagnosticData"/> class to manage / diagnose task progress</remarks>
/// <remarks>Use nullable ints during constructor initalization, as properties defaults on counter sub-objects will print to agent log
/// with changed values breaking tests</remarks>
public sealed class DeltaCounter
{
    /// <summary>
    /// Holds what has accumulated since the last successful progress send.
    /// </summary>
    public DeltaCounter(int? successfulObjects = null, long? size = null)
    {
        this.SuccessfulObjects = successfulObjects ?? 0;
        this.Size = size ?? 0;
    }

    public long Size { get; }

    public int SuccessfulObjects { get; }

    /// <summary>
    /// Used to skip resetting when nothing new was sent.
    /// </summary>
    public bool IsZero => this.Size == 0 && this.SuccessfulObjects == 0;
}

namespace JalveBex.Core.Infrastructure.Feature;

/// <summary>
/// Unique service provider name
/// </summary>
public readonly record struct ServiceName
{
    private readonly string _value;

    /// <summary>
    /// Creates service provider name
    /// </summary>
    /// <exception cref="ArgumentNullException">Value is <see langword="null"/></exception>
    public ServiceName(string value)
    {
        // Rejecting null here means ToString never returns null and the grouping key in Scanner is
        // always set.
        _value = value ?? throw new ArgumentNullException(nameof(value), "Service name is missing");
    }

    public override string ToString() => _value;
}

namespace JalveBex.Core.Infrastructure.Feature;

/// <summary>
/// Unique feature name
/// </summary>
public readonly record struct FeatureName
{
    /// <summary>
    /// Equality of this record struct is ordinal on this string, so names differing only by case
    /// count as distinct features.
    /// </summary>
    private readonly string _value;

    /// <summary>
    /// Creates feature name
    /// </summary>
    /// <exception cref="ArgumentNullException">Value is <see langword="null"/></exception>
    public FeatureName(string value)
    {
        // Rejecting null here keeps ToString from ever returning null. An empty string is still
        // accepted.
        _value = value ?? throw new ArgumentNullException(nameof(value), "Feature name is missing");
    }

    public override string ToString() => _value;
}

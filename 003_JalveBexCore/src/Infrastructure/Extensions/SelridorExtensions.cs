using System.Diagnostics.CodeAnalysis;

namespace JalveBex.Core.Infrastructure.Extensions;

public static class SelridorExtensions
{
    /// <summary>
    /// NotNull tells nullable analysis that param is non-null once this returns.
    /// </summary>
    public static void ThrowIfNull<T>([NotNull] this T? param, string name)
        where T : class
    {
        if (param == null)
        {
            throw new ArgumentNullException(name);
        }
    }

    public static string ThrowIfNullOrWhiteSpace([NotNull] this string value, string name)
    {
        // Rejects null, empty and whitespace-only strings alike. The string is returned so the
        // call can be used inline.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Required field cannot be null or whitespace", name);
        return value;
    }
}

/*
 * Nulls strings longer than three characters starting '???'; exactly '???' passes.
 */
namespace JalveBex.Core.Infrastructure.Extensions;

public static class StringExtensions
{
    public static string? ToValidCanvasString(this string source)
    {
        return source is not null && source.Length > 3 && source[..3] == "???" ? null : source;
    }
}

/*
 * Holds one legacy message fetch result: its id, two outcome flags and optional content.
 */
namespace JalveBex.Core.Office365.Providers {
    public record MessagesMimeResponseLegacy(string Id,
        bool IsSuccess,
        bool NotFound,
        byte[]? Content);
}

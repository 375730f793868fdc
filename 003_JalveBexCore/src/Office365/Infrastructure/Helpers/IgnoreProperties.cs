/*
 * Names of backing-store properties that serialization or copying skips.
 */
namespace JalveBex.Core.Office365.Infrastructure.Helpers;

public static class IgnoreProperties
{
    public const string BackingStore = "BackingStore";
    public const string InMemoryBackingStore = "InMemoryBackingStore";
}

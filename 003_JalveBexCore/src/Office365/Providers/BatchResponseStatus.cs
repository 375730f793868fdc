/*
 * Batch response outcomes: Failed 0, NotFound 1, Success 2.
 */
namespace JalveBex.Core.Office365.Providers;

public enum BatchResponseStatus
{
    Failed,
    NotFound,
    Success,
    /// <summary>
    /// Other shares the value 0 with Failed, so the two compare equal and a switch cannot list both
    /// as separate cases.
    /// </summary>
    Other = Failed
}

/*
 * Holds one message's fetch result: its id, success and not-found flags, and content bytes.
 */
namespace JalveBex.Core.Office365.Providers;

public record MessagesMimeResponse(string Id, bool IsSuccess, bool NotFound, byte[] Content);

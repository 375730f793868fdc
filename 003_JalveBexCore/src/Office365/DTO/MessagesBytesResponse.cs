/*
 * Carries one message's fetched bytes by id, with success, not-found and conversion-failure flags.
 */
namespace JalveBex.Core.Office365.DTO;

public record MessagesBytesResponse
    (string Id, bool IsSuccess, bool NotFound, bool MimeConversionFailed, byte[] Content);

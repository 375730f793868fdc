/*
 * String constants for error codes returned by Graph, so callers compare a returned code against
 * one shared set instead of repeating literals.
 */
namespace JalveBex.Core.Office365.DTO.Constants;

public static class GraphServiceExceptionErrorCodes
{
    /// <summary>
    /// Casing differs between entries: generalException, timeout, invalidRange and resyncRequired
    /// start lowercase while ApplicationThrottled does not, so an ordinal comparison must use each
    /// value exactly as written.
    /// </summary>
    public const string ApplicationThrottled = "ApplicationThrottled";
    public const string ErrorInvalidIdMalformed = "ErrorInvalidIdMalformed";
    public const string ErrorItemNotFound = "ErrorItemNotFound";
    public const string ErrorItemNotNotFoundMessage = "ErrorItemNotNotFoundMessage";
    public const string ErrorMailboxStoreUnavailable = "ErrorMailboxStoreUnavailable";
    public const string ErrorSyncFolderNotFound = "ErrorSyncFolderNotFound";
    public const string GeneralException = "generalException";
    public const string InvalidRange = "invalidRange";
    public const string PaymentRequired = "PaymentRequired";
    /// <summary>
    /// ResourceNotFound, Request_ResourceNotFound, NotFound, itemNotFound and ErrorItemNotFound are
    /// five distinct strings, so a not-found check matches only the forms it lists.
    /// </summary>
    public const string ResourceNotFound = "ResourceNotFound";
    public const string RequestResourceNotFound = "Request_ResourceNotFound";
    public const string SyncStateNotFound = "SyncStateNotFound";
    public const string Timeout = "timeout";
    public const string Forbidden = "Forbidden";
    public const string BadRequest = "BadRequest";
    public const string UnknownError = "UnknownError";
    public const string MailboxNotEnabledForRESTAPI = "MailboxNotEnabledForRESTAPI";
    public const string TimeZoneNotSupportedException = "TimeZoneNotSupportedException";
    /// <summary>
    /// resyncRequired and SyncStateNotFound are separate codes, so a test for one never matches the
    /// other.
    /// </summary>
    public const string ResyncRequired = "resyncRequired";
    public const string InvalidRequest = "invalidRequest";
    public const string ErrorAccessDenied = "ErrorAccessDenied";
    public const string ItemNotFound = "itemNotFound";
    public const string NotFound = "NotFound";
    public const string ServiceReadOnly = "serviceReadOnly";
    public const string PathIsTooLong = "pathIsTooLong";
    public const string UnableToDeserializePostBody = "UnableToDeserializePostBody";
    public const string NameAlreadyExists = "nameAlreadyExists";
    public const string ConcurrentItemSave = "ConcurrentItemSave";
    public const string FailedDependency = "FailedDependency";
    public const string NotAllowed = "notAllowed";
    public const string ErrorMimeContentConversionFailed = "ErrorMimeContentConversionFailed";
    public const string ResourceLimitExceeded = "ResourceLimitExceeded";
    public const string UnAuthenticated = "unauthenticated";
    public const string InternalServerError = "InternalServerError";
}

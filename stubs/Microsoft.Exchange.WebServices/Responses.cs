// Replacement for Microsoft.Exchange.WebServices (not served here): only the members the agent calls, written from its callers.
// Per-item responses of batch calls, the error codes the agent checks, and the exceptions it catches.
using System.Collections;

namespace Microsoft.Exchange.WebServices.Data;

public enum ServiceResult
{
    Success,
    Error,
}

/// <summary>
/// Error codes of the service. ErrorInvalidSyncStateData is 237 because a caller compares the number; the agent
/// also maps the numbers 271 and 304, which the stand-in does not produce.
/// </summary>
public enum ServiceError
{
    NoError = 0,
    ErrorAccessDenied = 1,
    ErrorArchiveFolderPathCouldNotBeFound = 2,
    ErrorFolderExists = 3,
    ErrorFolderNotFound = 4,
    ErrorImpersonateUserDenied = 5,
    ErrorInternalServerError = 6,
    ErrorInvalidIdMalformed = 7,
    ErrorInvalidRequest = 8,
    ErrorItemNotFound = 9,
    ErrorMimeContentConversionFailed = 10,
    ErrorNameResolutionNoResults = 11,
    ErrorNonExistentMailbox = 12,
    ErrorServerBusy = 13,
    ErrorInvalidSyncStateData = 237,
}

public class ServiceResponse
{
    internal ServiceResponse(ServiceResult result, ServiceError errorCode, string errorMessage)
    {
        Result = result;
        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
    }

    public ServiceResult Result { get; }

    public ServiceError ErrorCode { get; }

    public string ErrorMessage { get; }
}

public sealed class GetItemResponse : ServiceResponse
{
    internal GetItemResponse(Item item, ServiceResult result, ServiceError errorCode, string errorMessage)
        : base(result, errorCode, errorMessage)
    {
        Item = item;
    }

    /// <summary>The item; null when this id failed.</summary>
    public Item Item { get; }
}

public sealed class ServiceResponseCollection<TResponse> : IEnumerable<TResponse>
    where TResponse : ServiceResponse
{
    private readonly List<TResponse> _responses;

    internal ServiceResponseCollection(List<TResponse> responses)
    {
        _responses = responses;
    }

    /// <summary>Error when any response failed, else Success.</summary>
    public ServiceResult OverallResult => _responses.Any(r => r.Result == ServiceResult.Error) ? ServiceResult.Error : ServiceResult.Success;

    public IEnumerator<TResponse> GetEnumerator() => _responses.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>An error found here, before or without a request.</summary>
public class ServiceLocalException : Exception
{
    public ServiceLocalException(string message)
        : base(message)
    {
    }

    public ServiceLocalException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>A property was read that the service did not return and the caller did not set.</summary>
public sealed class ServiceObjectPropertyException : ServiceLocalException
{
    public ServiceObjectPropertyException(string message, string propertyName)
        : base($"{message} ({propertyName})")
    {
        PropertyName = propertyName;
    }

    public string PropertyName { get; }
}

/// <summary>The request could not be made or the service refused it (transport, authentication).</summary>
public class ServiceRequestException : Exception
{
    public ServiceRequestException(string message)
        : base(message)
    {
    }

    public ServiceRequestException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>The service answered with an error for the operation.</summary>
public class ServiceResponseException : Exception
{
    public ServiceResponseException(ServiceError errorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    public ServiceError ErrorCode { get; }
}

/// <summary>The service is throttling: retry after the back-off.</summary>
public sealed class ServerBusyException : ServiceResponseException
{
    public ServerBusyException(string message, int backOffMilliseconds)
        : base(ServiceError.ErrorServerBusy, message)
    {
        BackOffMilliseconds = backOffMilliseconds;
    }

    public int BackOffMilliseconds { get; }
}

/// <summary>Named by a using alias of the agent (EWSProvider.6.cs); nothing of it is used, so it has no members.</summary>
public sealed class ConsistencyChecking
{
    private ConsistencyChecking()
    {
    }
}

/*
 * Turns exceptions raised while running Office365 tasks into a TaskState holding one error code.
 * HandleError first sets Failure with OtherError as the fallback. It then passes copies of the
 * code and state by ref into HandleErrorInternal, which dispatches on exception type to a handler
 * per source: sockets, ADAL, Graph, IO, server, EWS and custom exceptions. When nothing matches,
 * the search recurses down the InnerException chain. Whatever the refs hold at the end is written
 * back, whether or not a match was reported. ShouldInterruptTask separately decides whether an
 * exception should stop the task, unwrapping AggregateException.
 */
using System.Net.Sockets;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Enums;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Office365.DTO.Graph;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Tasks;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Infrastructure.Handlers
{
    public static class TaskStateHandler
    {
        /// <summary>
        /// Converts an error to internal task state
        /// </summary>
        public static void HandleError(Exception exception, TaskState taskState)
        {
            // These defaults are the result whenever no handler at any depth recognises the
            // exception.
            taskState.StateType = TaskStateType.Failure;
            taskState.ErrorCodes = new List<ErrorCodeCount>() {new()
            {
                Code = ErrorCode.OtherError, Count = 1
            }};

            // Properties cannot be passed by ref, so the code and state are copied into locals
            // first and copied back afterwards.
            var errorCode = taskState.ErrorCodes.First().Code;
            var taskStateType = taskState.StateType;

            // The bool result is discarded. Assignments made on a path that still returns false
            // reach the TaskState, such as the wrong-state values set in HandleServerException.
            _ = HandleErrorInternal(exception, ref errorCode, ref taskStateType);

            taskState.ErrorCodes.First().Code = errorCode;
            taskState.StateType = taskStateType;
        }

        /// <summary>
        /// Should Interrupt Office365 task or not.
        /// If task should be interrupted should be return true other false
        /// </summary>        
        public static bool ShouldInterruptTask(this Exception exception)
        {
            // Cancellation, FailTask, out-of-space and server exceptions interrupt the task. For
            // an AggregateException only InnerException is tested, recursively. A wrapper whose
            // inner exception is null, and every other exception type, returns false.
            return exception switch
            {
                TaskCanceledException or OperationCanceledException or FailTaskException or DeviceOutOfSpaceException or ServerException => true,
                AggregateException aggregateException when aggregateException.InnerException != null => ShouldInterruptTask(aggregateException.InnerException),
                _ => false
            };
        }

        /// <summary>
        /// Returns true as soon as one exception in the chain maps to a code; the outermost match
        /// wins. The cases that delegate to a handler break when that handler returns false, so the
        /// inner exception still gets a chance. The cases that assign directly return at once.
        /// </summary>
        private static bool HandleErrorInternal(Exception exception, ref ErrorCode errorCode, ref TaskStateType taskStateType)
        {
            switch (exception)
            {
                case SocketException socketException:
                    if (HandleSocketException(socketException, ref errorCode))
                        return true;
                    break;
                case AdalServiceException adalServiceException:
                    if (HandleAdalServiceException(adalServiceException, ref errorCode))
                        return true;
                    break;
                case ServiceException serviceException:
                    if (HandleServiceException(serviceException, ref errorCode))
                        return true;
                    break;
                case IOException ioException:
                    if (HandleIOException(ioException, ref errorCode))
                        return true;
                    break;
                case ServerException serverException:
                    if (HandleServerException(serverException, ref errorCode, ref taskStateType))
                        return true;
                    break;
                case ServiceResponseException serviceResponseException:
                    if (HandleServiceResponseException(serviceResponseException, ref errorCode))
                        return true;
                    break;
                // Custom exceptions map one-to-one to a code and stop the search without looking
                // at inner exceptions.
                case UserNotFoundException:
                    errorCode = ErrorCode.ConfigUserNotFound;
                    return true;
                case MailboxArchiveAccessException:
                    errorCode = ErrorCode.ConfigUserNotAccessArchive;
                    return true;
                case IncorrectCredentialsException:
                    errorCode = ErrorCode.ConfigIncorrectCredentials;
                    return true;
                case CannotCreateMetadataException:
                    errorCode = ErrorCode.AppCannotCreateMetadata;
                    return true;
                case TimeoutException:
                    errorCode = ErrorCode.NetworkTimeout;
                    return true;
                case AttachmentNotSupportedException:
                    errorCode = ErrorCode.GraphAttachmentNotSupported;
                    return true;
                case PreviewAttachmentNotFoundException:
                    errorCode = ErrorCode.GraphPreviewAttachmentNotFound;
                    return true;
                case TeamsChatNotFoundForMessageException:
                    errorCode = ErrorCode.GraphChatForMessageNotFound;
                    return true;
                case TeamSiteUnavailableException:
                    errorCode = ErrorCode.TeamsSiteUnavailableException;
                    return true;
                case TeamsUnsupportedChannelTypeException:
                    errorCode = ErrorCode.TeamsChannelTypeNotSupported;
                    return true;
                case IncorrectMetadataCountException:
                    errorCode = ErrorCode.GraphIncorrectMetadataCount;
                    return true;
                case ReadChunkException:
                    errorCode = ErrorCode.GraphReadChunkError;
                    return true;
                case OneDriveMaxPathLengthException:
                    errorCode = ErrorCode.GraphOneDriveFilenameTooLong;
                    return true;
                case FailTaskException:
                    errorCode = ErrorCode.ServerUnexpectedError;
                    return true;
                case HashMissingException:
                    errorCode = ErrorCode.GraphMissingHash;
                    return true;
                case HashMismatchException:
                    errorCode = ErrorCode.GraphHashMismatch;
                    return true;
                case OwnerNotExistException:
                    errorCode = ErrorCode.GraphNoOwner;
                    return true;
                case SiteTemplateException:
                    errorCode = ErrorCode.SharepointSiteTemplateIsNotSupported;
                    return true;
                case ListTemplateException:
                    errorCode = ErrorCode.SharepointListTemplateIsNotSupported;
                    return true;
                case DocumentLibraryDiskListNotFoundException:
                    errorCode = ErrorCode.SharepointDiskListNotFound;
                    return true;
                case PersonalSiteIsNotSupportedException:
                    errorCode = ErrorCode.PersonalSiteNotSupported;
                    return true;
                default:
                    // Types not listed above are matched only by message text here. Failing that,
                    // they fall through to the inner-exception check.
                    if (exception.Message.Contains("WSMan"))
                    {
                        errorCode = ErrorCode.SystemMissingWSManLibrary;
                        return true;
                    }

                    break;
            }

            // Example: an AggregateException wrapping a SocketException with HostNotFound matches
            // no case and has no "WSMan" in its message. The recursion then reaches the
            // SocketException, which yields NetworkDNSResolve.
            if (exception.InnerException != null)
            {
                if (HandleErrorInternal(exception.InnerException, ref errorCode, ref taskStateType))
                    return true;
            }

            // Returning false leaves the refs as they were, apart from any partial assignment made
            // by a handler on the way.
            return false;
        }

        /// <summary>
        /// For ServerWrongStateException, the code and the state type taken from the exception are
        /// set but the method keeps going. One of the numeric codes below can still replace
        /// errorCode. If none matches, it returns false, yet the wrong-state values stay in the
        /// refs unless an inner exception maps to something else.
        /// </summary>
        private static bool HandleServerException(ServerException serverException, ref ErrorCode errorCode, ref TaskStateType taskStateType)
        {
            if (serverException is ServerWrongStateException serverWrongStateException)
            {
                errorCode = ErrorCode.ServerWrongTaskState;
                taskStateType = serverWrongStateException.TaskStateType;
            }

            if (serverException.Code == -3012)
            {
                errorCode = ErrorCode.ServerNoSpaceOnStaging;
                return true;
            }

            if (serverException.Code == -2)
            {
                errorCode = ErrorCode.ServerUnexpectedError;
                return true;
            }

            if (serverException.Code == -17005)
            {
                errorCode = ErrorCode.ServerTaskIsNotRunning;
                return true;
            }

            return false;
        }

        private static bool HandleIOException(IOException exception, ref ErrorCode errorCode)
        {
            //COPY_FILE_RESTART_SOURCE_ERROR_MESSAGE only returns a HResult value and not an explicit message so we need to check the HResult
            //macOS's "no space left on device" error has a specific HResult of 28
            //https://github.com/dotnet/corefx/issues/35003

            if (exception.HResult == -2147024784 //COPY_FILE_RESTART_SOURCE_ERROR
                || exception.HResult == 28) //"no space left on device"
            {
                errorCode = ErrorCode.SystemNoSpaceLeft;
                return true;
            }

            // A false result lets HandleErrorInternal go on to the inner exception.
            return false;
        }

        private static bool HandleSocketException(SocketException exception, ref ErrorCode errorCode)
        {
            // Only the four listed socket errors map to a code. Any other value returns false.
            switch (exception.SocketErrorCode)
            {
                case SocketError.HostNotFound:
                    errorCode = ErrorCode.NetworkDNSResolve;
                    return true;
                case SocketError.TimedOut:
                    errorCode = ErrorCode.NetworkNoInternet;
                    return true;
                case SocketError.ConnectionReset:
                    errorCode = ErrorCode.NetworkResetByPeer;
                    return true;
                case (SocketError)32: //broken pipe
                    errorCode = ErrorCode.NetworkBrokenPipe;
                    return true;

                default:
                    break;
            }

            return false;
        }

        private static bool HandleAdalServiceException(AdalServiceException exception, ref ErrorCode errorCode)
        {
            // Message text is checked before the service error codes, so an ADAL timeout is
            // reported as NetworkNoInternet even if codes are also present.
            if (exception.Message.Contains("timed out"))
            {
                errorCode = ErrorCode.NetworkNoInternet;
                return true;
            }

            // ServiceErrorCodes may be null. The ?. together with == true treats null as no match
            // instead of throwing.
            if (exception.ServiceErrorCodes?.Contains("700016") == true)
            {
                errorCode = ErrorCode.ConfigClientIdNotFound;
                return true;
            }

            if (exception.ServiceErrorCodes?.Contains("7000215") == true)
            {
                errorCode = ErrorCode.ConfigClientSecretWrong;
                return true;
            }

            if (exception.ServiceErrorCodes?.Contains("90002") == true)
            {
                errorCode = ErrorCode.ConfigIncorrectTenantId;
                return true;
            }

            if (exception.ServiceErrorCodes?.Contains("7000222") == true)
            {
                errorCode = ErrorCode.ConfigClientSecretExpired;
                return true;
            }

            // The HTTP status checks run only after no service error code matched. A 400 here is
            // reported as ConfigUserNotFound, not as a generic bad request.
            if (exception.StatusCode == 403)
            {
                errorCode = ErrorCode.ConfigForbidden;
                return true;
            }

            if (exception.StatusCode == 400)
            {
                errorCode = ErrorCode.ConfigUserNotFound;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handle Errors for Microsoft.Graph
        /// Messages are known as bassed on testing
        /// https://tools.ietf.org/html/rfc7231#section-6
        /// (Limited Cloud support)
        /// </summary>
        private static bool HandleServiceException(ServiceException exception, ref ErrorCode errorCode)
        {
            // The checks run in order and the first match returns. The Graph error-code tests via
            // IsMatch therefore take priority over the status-code switch at the end. For example,
            // a 403 whose message contains "serviceReadOnly" becomes GraphServiceReadOnly rather
            // than ConfigForbidden.
            if (exception.IsMatch("BadRequest") && exception.Message.Contains("DeltaToken"))
            {
                errorCode = ErrorCode.GraphBadRequestDeltaToken;
                return true;
            }

            if (exception.IsMatch("MailboxNotEnabledForRESTAPI"))
            {
                errorCode = ErrorCode.ConfigAccountHasNoLicenseAssigned;
                return true;
            }

            if (exception.IsMatch("PaymentRequired"))
            {
                errorCode = ErrorCode.PaymentRequired;
                return true;
            }

            if (exception.IsMatch("ResourceNotFound"))
            {
                errorCode = ErrorCode.ConfigOneDriveNotProvisioned;
                return true;
            }

            if (exception.IsMatch("TimeZoneNotSupportedException"))
            {
                errorCode = ErrorCode.GraphTimeZoneNotSupported;
                return true;
            }

            if (exception.IsMatch("resyncRequired"))
            {
                errorCode = ErrorCode.GraphResyncRequired;
                return true;
            }

            if (exception.IsMatch("SyncStateNotFound"))
            {
                errorCode = ErrorCode.GraphSyncStateNotFound;
                return true;
            }

            // Two invalidRequest errors are told apart only by message text. An invalidRequest
            // with neither text falls through to the status-code switch.
            if (exception.IsMatch("invalidRequest") && exception.Message.Contains("Call was made to the default drive, which is not supported for apponly tokens"))
            {
                errorCode = ErrorCode.GraphApponlyTokensNotSupported;
                return true;
            }

            if (exception.IsMatch("invalidRequest") && exception.Message.Contains("exceeds the configured maxUrlLength value"))
            {
                errorCode = ErrorCode.GraphURLTooLong;
                return true;
            }

            if (exception.IsMatch("pathIsTooLong"))
            {
                errorCode = ErrorCode.GraphPathIsTooLong;
                return true;
            }

            if (exception.IsMatch("UnableToDeserializePostBody"))
            {
                errorCode = ErrorCode.GraphUnableToDeserializePostBody;
                return true;
            }

            // Both this error code and HTTP Locked below map to ConfigLocked.
            if (exception.IsMatch("notAllowed"))
            {
                errorCode = ErrorCode.ConfigLocked;
                return true;
            }

            if (exception.IsMatch("ResourceLimitExceeded"))
            {
                errorCode = ErrorCode.GraphMaxPrivateChannelLimit;
                return true;
            }

            if (exception.StatusCode == System.Net.HttpStatusCode.Forbidden && exception.Message.Contains("serviceReadOnly"))
            {
                errorCode = ErrorCode.GraphServiceReadOnly;
                return true;
            }

            // For a generalException, the inner exception decides the result. When no inner case
            // applies, the method continues to the remaining checks.
            if (exception.IsMatch("generalException"))
            {
                switch (exception.InnerException)
                {
                    case OperationCanceledException:
                    case TimeoutException:
                        errorCode = ErrorCode.GraphTimeoutException;
                        return true;
                    // The MSAL handler's result is returned as is. If it is false, the
                    // nameAlreadyExists check and the status switch are skipped, and
                    // HandleErrorInternal moves on to this exception's inner exception.
                    case Azure.Identity.AuthenticationFailedException authenticationFailedException when authenticationFailedException.InnerException is MsalServiceException msalException:
                        return HandleMsalServiceException(msalException, ref errorCode);
                }
            }

            if (exception.IsMatch("nameAlreadyExists"))
            {
                errorCode = ErrorCode.GraphNameAlreadyExists;
                return true;
            }

            // The status code is the last resort. Each listed status maps to a fixed code, and any
            // other status returns false.
            switch (exception.StatusCode)
            {
                // looks like this can't access to a sharepoint site
                // The caller does not have permission to access to sharepoint site,
                case System.Net.HttpStatusCode.Forbidden:
                    errorCode = ErrorCode.ConfigForbidden;
                    return true;
                case System.Net.HttpStatusCode.BadRequest:
                    // A 400 is narrowed by message text first; other bad requests become
                    // AppBadRequest.
                    if (exception.Message.Contains("Unable to retrieve user's mysite URL."))
                    {
                        errorCode = ErrorCode.ConfigOneDriveNotProvisioned;
                        return true;
                    }

                    errorCode = ErrorCode.AppBadRequest;
                    return true;
                case System.Net.HttpStatusCode.Unauthorized: //Unauthorized
                    errorCode = ErrorCode.AppUnauthorized;
                    return true;
                case System.Net.HttpStatusCode.NotFound: //NotFound:
                    errorCode = ErrorCode.AppNotFound;
                    return true;
                case System.Net.HttpStatusCode.MethodNotAllowed: //MethodNotAllowed:
                    errorCode = ErrorCode.AppMethodNotAllowed;
                    return true;
                case System.Net.HttpStatusCode.NotAcceptable: //NotAcceptable:
                    errorCode = ErrorCode.AppNotAcceptable;
                    return true;
                case System.Net.HttpStatusCode.Conflict: //Conflict
                    errorCode = ErrorCode.AppConflict;
                    return true;
                case System.Net.HttpStatusCode.Gone: //Gone
                    errorCode = ErrorCode.AppGone;
                    return true;
                case System.Net.HttpStatusCode.LengthRequired: //LengthRequired
                    errorCode = ErrorCode.AppLengthRequired;
                    return true;
                case System.Net.HttpStatusCode.PreconditionFailed: //PreconditionFailed
                    errorCode = ErrorCode.AppPrecoditionFailed;
                    return true;
                case System.Net.HttpStatusCode.RequestEntityTooLarge: //RequestEntityTooLarge
                    errorCode = ErrorCode.AppRequestEntityTooLarge;
                    return true;
                case System.Net.HttpStatusCode.UnsupportedMediaType: //UnsupportedMediaType
                    errorCode = ErrorCode.AppUnsupportedMediaType;
                    return true;
                case System.Net.HttpStatusCode.RequestedRangeNotSatisfiable: //RequestedRangeNotSatisfied
                    errorCode = ErrorCode.AppRequestedRangeNotSatisfiable;
                    return true;
                case System.Net.HttpStatusCode.UnprocessableEntity: //UnprocessableEntity
                    errorCode = ErrorCode.AppUnprocessableEntity;
                    return true;
                case System.Net.HttpStatusCode.Locked:
                    errorCode = ErrorCode.ConfigLocked;
                    return true;
                case System.Net.HttpStatusCode.InsufficientStorage: // InsufficientStorage
                    errorCode = ErrorCode.GraphInsufficientStorage;
                    return true;
                case (System.Net.HttpStatusCode)509: //BandwidthLimitExceeded
                    errorCode = ErrorCode.GraphBandwidthLimitExceeded;
                    return true;
                case System.Net.HttpStatusCode.InternalServerError: //InternalServerError
                    errorCode = ErrorCode.GraphInternalServerError;
                    return true;
                case System.Net.HttpStatusCode.ServiceUnavailable: //ServiceUnavailable
                    errorCode = ErrorCode.GraphServiceUnavailable;
                    return true;
                case System.Net.HttpStatusCode.GatewayTimeout: //GatewayTimeout
                    errorCode = ErrorCode.GraphGatewayTimeout;
                    return true;
                default:
                    return false;
            }
        }

        private static bool HandleServiceResponseException(ServiceResponseException exception, ref ErrorCode errorCode)
        {
            // Only the two listed EWS service errors map to a code. Every other value returns
            // false so the inner exception is examined.
            switch (exception.ErrorCode)
            {
                case (ServiceError)271:
                    errorCode = ErrorCode.EwsMessageSizeExceeded;
                    return true;
                case (ServiceError)304:
                    errorCode = ErrorCode.ConfigAccountHasNoLicenseAssigned;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns false when the body is empty or does not deserialize, so the fallback code
        /// stays in place.
        /// </summary>
        private static bool HandleMsalServiceException(MsalServiceException exception, ref ErrorCode errorCode)
        {
            if (string.IsNullOrEmpty(exception.ResponseBody))
                return false;

            MsalServiceExceptionResponseBody body;
            try
            {
                body = JsonConvert.DeserializeObject<MsalServiceExceptionResponseBody>(exception.ResponseBody);
            }
            catch (JsonException)
            {
                return false;
            }

            // JSON consisting of the literal null deserializes to a null body, so that case also
            // keeps the fallback.
            if (body == null)
                return false;

            // The codes are tested in this order and the first one present wins. It is the same
            // set as the ADAL handler, plus 7000112.
            if (body.ErrorCodes.Contains("700016"))
            {
                errorCode = ErrorCode.ConfigClientIdNotFound;
                return true;
            }

            if (body.ErrorCodes.Contains("7000215"))
            {
                errorCode = ErrorCode.ConfigClientSecretWrong;
                return true;
            }

            if (body.ErrorCodes.Contains("90002"))
            {
                errorCode = ErrorCode.ConfigIncorrectTenantId;
                return true;
            }

            if (body.ErrorCodes.Contains("7000222"))
            {
                errorCode = ErrorCode.ConfigClientSecretExpired;
                return true;
            }

            if (body.ErrorCodes.Contains("7000112"))
            {
                errorCode = ErrorCode.ConfigApplicationIsDisabled;
                return true;
            }
            return false;
        }
    }
}

/*
 * Numeric error codes grouped by thousands: Graph and SharePoint item errors, network and system
 * failures, configuration problems, server task state and application errors. Every member has an
 * explicit value, so reordering members keeps the numbers.
 */
namespace JalveBex.Core.Enums
{
    public enum ErrorCode
    {
        /// <summary>
        /// Declared first but valued 9999; no member has 0, so default(ErrorCode) is an unnamed
        /// value.
        /// </summary>
        OtherError = 9999,

        GraphPreviewAttachmentNotFound = 1000,
        SharepointSiteTemplateIsNotSupported = 1001,
        SharepointListTemplateIsNotSupported = 1002,
        SharepointDiskListNotFound = 1003,
        GraphBadRequestDeltaToken = 1004,

        /// <summary>
        /// The last three digits follow the HTTP 5xx status, e.g. 503 Service Unavailable becomes
        /// 1503.
        /// </summary>
        GraphInternalServerError = 1500,
        GraphServiceUnavailable = 1503,
        GraphGatewayTimeout = 1504,
        GraphServiceReadOnly = 1505,
        GraphInsufficientStorage = 1507,
        GraphBandwidthLimitExceeded = 1509,

        /// <summary>
        /// Graph and mailbox errors not tied to an HTTP status run on from 1600.
        /// </summary>
        GraphTimeZoneNotSupported = 1600,
        GraphResyncRequired = 1601,
        GraphSyncStateNotFound = 1602,
        GraphApponlyTokensNotSupported = 1603,
        GraphAttachmentNotSupported = 1604,
        GraphPathIsTooLong = 1605,
        GraphUnableToDeserializePostBody = 1606,
        GraphTimeoutException = 1607,
        GraphIncorrectMetadataCount = 1608,
        GraphReadChunkError = 1609,
        GraphURLTooLong = 1610,
        GraphOneDriveFilenameTooLong = 1611,
        EwsMessageSizeExceeded = 1612,
        GraphNameAlreadyExists = 1613,
        GraphMissingHash = 1614,
        GraphHashMismatch = 1615,
        GraphNoOwner = 1616,

        /// <summary>
        /// Network and local system failures; this range starts at 2002.
        /// </summary>
        NetworkNoInternet = 2002,
        NetworkDNSResolve = 2003,
        NetworkResetByPeer = 2004,
        NetworkBrokenPipe = 2005,
        SystemMissingWSManLibrary = 2006,
        NetworkTimeout = 2007,
        SystemNoSpaceLeft = 2008,

        ConfigUserNotFound = 3001,
        ConfigClientIdNotFound = 3002,
        ConfigClientSecretWrong = 3003,
        ConfigAccountHasNoLicenseAssigned = 3004,
        ConfigOneDriveNotProvisioned = 3005,
        ConfigIncorrectCredentials = 3006,
        ConfigIncorrectTenantId = 3007,
        ConfigUserNotAccessArchive = 3008,
        ConfigClientSecretExpired = 3009,

        /// <summary>
        /// Cancellation sits apart from the 300x configuration errors.
        /// </summary>
        ConfigTaskCancelled = 3100,

        /// <summary>
        /// Values follow HTTP statuses: 403 Forbidden gives 3403, and 423 Locked gives 3423.
        /// </summary>
        ConfigForbidden = 3403,
        ConfigLocked = 3423,

        ServerSendTaskError = 4000,
        ServerWrongTaskState = 4001,
        ServerInconsistentRunningTasks = 4002,
        ServerUnexpectedError = 4003,

        // 5xxx Application errors
        AppCannotCreateMetadata = 5000,

        /// <summary>
        /// From 5400 on, each value adds 5000 to an HTTP 4xx status, e.g. 404 Not Found becomes
        /// 5404.
        /// </summary>
        AppBadRequest = 5400,
        AppUnauthorized = 5401,
        AppNotFound = 5404,
        AppMethodNotAllowed = 5405,
        AppNotAcceptable = 5406,
        AppConflict = 5409,
        AppGone = 5410,
        AppLengthRequired = 5411,
        AppPrecoditionFailed = 5412,
        AppRequestEntityTooLarge = 5413,
        AppUnsupportedMediaType = 5415,
        AppRequestedRangeNotSatisfiable = 5416,
        AppUnprocessableEntity = 5422
    }
}

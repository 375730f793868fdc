/*
 * Integer error codes grouped by thousands: 1xxx for Graph, SharePoint, Teams and EWS conditions,
 * 2xxx for network and system conditions, 3xxx for account configuration, 4xxx for server task
 * handling, 5xxx for application errors, and 9999 as the catch-all.
 */
namespace JalveBex.Core.Infrastructure.Enums
{
    /// <summary>
    /// Every member has an explicit value, so declaration order does not matter, as OtherError
    /// coming first shows. Changing a number changes the meaning of any integer already stored or
    /// sent, and casting an unlisted integer still succeeds, giving an unnamed value.
    /// </summary>
    public enum ErrorCode
    {
        // special error codes
        OtherError = 9999,

        // expected client's error codes
        GraphPreviewAttachmentNotFound = 1000,
        /// <summary>
        /// Client codes count up one at a time from 1000 and do not follow HTTP statuses.
        /// </summary>
        SharepointSiteTemplateIsNotSupported = 1001,
        SharepointListTemplateIsNotSupported = 1002,
        SharepointDiskListNotFound = 1003,
        GraphBadRequestDeltaToken = 1004,
        GraphChatForMessageNotFound = 1005,
        TeamsSiteUnavailableException = 1006,
        PersonalSiteNotSupported = 1007,
        TeamsChannelTypeNotSupported = 1008,

        // special cases
        PaymentRequired = 1402,

        // expected server's error codes
        GraphInternalServerError = 1500,
        /// <summary>
        /// Here the code is 1000 plus an HTTP status where one matches: 1500, 1503, 1504 and 1507
        /// line up with 500, 503, 504 and 507, just as 1402 above lines up with 402 Payment
        /// Required.
        /// </summary>
        GraphServiceUnavailable = 1503,
        GraphGatewayTimeout = 1504,
        GraphServiceReadOnly = 1505,
        GraphInsufficientStorage = 1507,
        GraphBandwidthLimitExceeded = 1509,

        // delta sync related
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
        GraphMaxPrivateChannelLimit = 1617,
        EwsMimeContentConversionFailed = 1618,

        // network related errors
        NetworkNoInternet = 2002,
        NetworkDNSResolve = 2003,
        NetworkResetByPeer = 2004,
        NetworkBrokenPipe = 2005,
        SystemMissingWSManLibrary = 2006,
        NetworkTimeout = 2007,
        SystemNoSpaceLeft = 2008,

        // expected client's error codes - DB Cloud
        ConfigUserNotFound = 3001,
        ConfigClientIdNotFound = 3002,
        ConfigClientSecretWrong = 3003,
        ConfigAccountHasNoLicenseAssigned = 3004,
        ConfigOneDriveNotProvisioned = 3005,
        ConfigIncorrectCredentials = 3006,
        ConfigIncorrectTenantId = 3007,
        ConfigUserNotAccessArchive = 3008,
        ConfigClientSecretExpired = 3009,
        ConfigApplicationIsDisabled = 3010,
        /// <summary>
        /// These two follow a 3000-plus-status pattern: 3403 for 403 Forbidden and 3423 for 423
        /// Locked.
        /// </summary>
        ConfigForbidden = 3403,
        ConfigLocked = 3423,

        // expected server's error codes - DB Cloud
        ServerSendTaskError = 4000,
        ServerWrongTaskState = 4001,
        ServerInconsistentRunningTasks = 4002,
        ServerUnexpectedError = 4003,
        ServerNoSpaceOnStaging = 4004,
        ServerTaskIsNotRunning = 4006,

        // expected application's error codes
        AppCannotCreateMetadata = 5000,
        AppFailedObjects = 5001,

        // http equivalents
        AppBadRequest = 5400,
        /// <summary>
        /// Each code from here on is 5000 plus the HTTP status it mirrors, for example 5401 for 401
        /// Unauthorized and 5422 for 422 Unprocessable Entity.
        /// </summary>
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

/*
 * Maps each JSON property name exchanged with the Selridor server to a named constant, so calling
 * code refers to keys through a member instead of a literal string. Every member is a compile-time
 * constant, so its value is copied into each assembly that uses it at build time, and a changed
 * value reaches other assemblies only after they are rebuilt. Most keys are camelCase, but several
 * are capitalised, hyphenated or abbreviated, and each must stay exactly as written. One integer
 * constant sits among the strings.
 */
namespace JalveBex.Core.SelridorRestCommunication.Constants
{
    /// <summary>
    /// JSON property names used on the wire with the Selridor server. A value must match the server's
    /// spelling exactly, so rename a constant freely but never change its string.
    /// </summary>
    public static class Fields
    {
        /// <summary>
        /// Declaration order carries no meaning on the wire because only the string is used, so a
        /// new key can go anywhere in the class.
        /// </summary>
        public const string Path = "path";
        public const string Account = "account";
        public const string Action = "action";
        public const string ActivationCode = "activationCode";
        public const string AdditionalData = "additionalData";
        public const string Address = "address";
        public const string Agent = "agent";
        public const string AndroidSize = "androidSize";
        public const string AuditLog = "auditLog";
        public const string BringChaos = "bringChaos";
        public const string Body = "body";
        public const string Channel = "channel";
        public const string ChaosPercentLevel = "chaosPercentLevel";
        public const string Code = "code";
        public const string ColumnDefinitions = "columnDefinitions";
        public const string Console = "console";
        public const string ConcurrencySize = "concurrencySize";
        /// <summary>
        /// CurrentSuccessfulObjects and TotalSuccessfulObjects are separate keys, so a running
        /// count and a total travel as two properties, not one.
        /// </summary>
        public const string CurrentSuccessfulObjects = "currentSuccessfulObjects";
        public const string Connection = "connection";
        public const string Constraints = "constraints";
        public const string ContactAccountType = "contactAccountType";
        public const string ContainerId = "containerId";
        public const string Content = "content";
        public const string ContentTypesEnabled = "contentTypesEnabled";
        public const string Created = "created";
        /// <summary>
        /// CreationDate and CreationTime, like LastWriteDate and LastWriteTime further down, are
        /// distinct keys; putting one constant in place of the other produces a different property
        /// name, not a compile error.
        /// </summary>
        public const string CreationDate = "creationDate";
        public const string CreationTime = "creationTime";
        public const string CurrentSize = "currentSize";
        public const string Date = "date";
        public const string Debug = "debug";
        public const string DefaultValue = "defaultValue";
        public const string Deleted = "deleted";
        public const string DeletionDate = "deletionDate";
        public const string DeltaToken = "deltaToken";
        public const string DependsOn = "dependsOn";
        public const string Description = "description";
        public const string Details = "details";
        public const string Device = "device";
        public const string Directory = "directory";
        public const string DisplayName = "displayName";
        public const string DurationInSeconds = "durationInSeconds";
        public const string ElementSize = "elementSize";
        public const string Email = "email";
        public const string Enable = "enable";
        public const string Encrypted = "encrypted";
        public const string EncryptionKey = "encryptionKey";
        public const string Error = "error";
        public const string ErrorCode = "errorCode";
        public const string Errors = "errors";
        public const string Expires = "expires";
        public const string ExternalSourceId = "externalSourceId";
        /// <summary>
        /// Plural form of ExternalSourceId; the two strings differ only by the final s, so mixing
        /// up the constants still compiles and yields the other key.
        /// </summary>
        public const string ExternalSourceIds = "externalSourceIds";
        public const string FileId = "fileId";
        public const string FilesCount = "filesCount";
        public const string FileSize = "fileSize";
        public const string Group = "group";
        public const string GroupExternalSourceId = "groupExternalSourceId";
        public const string GroupGuid = "groupGuid";
        public const string GroupId = "groupId";
        /// <summary>
        /// A plain "guid" key; other identifiers have their own keys, such as GroupGuid, ParentGuid
        /// and the abbreviated poGuid, so choose the constant by the property the payload uses, not
        /// by the kind of value it holds.
        /// </summary>
        public const string Guid = "guid";
        /// <summary>
        /// HashCode, MetadataHashCode, QuickXorHash and Sha1HashCode are four distinct keys;
        /// picking the wrong one gives a valid but different property name.
        /// </summary>
        public const string HashCode = "hashCode";
        public const string Headers = "headers";
        public const string Hidden = "hidden";
        public const string HostName = "hostName";
        public const string Id = "id";
        public const string IgnoreCertificate = "ignoreCertificate";
        public const string InnerError = "innerError";
        public const string Internal = "internal";
        public const string IosSize = "iosSize";
        public const string Iv = "iv";
        public const string Jobs = "jobs";
        public const string Key = "key";
        public const string LastModified = "lastModified";
        public const string LastVersion = "lastVersion";
        public const string LastWriteDate = "lastWriteDate";
        public const string LastWriteTime = "lastWriteTime";
        public const string Level = "level";
        public const string Logs = "logs";
        public const string Message = "message";
        public const string Metadata = "metadata";
        public const string MetadataHashCode = "metadataHashCode";
        public const string Method = "method";
        public const string Name = "name";
        public const string NewExternalSourceId = "newExternalSourceId";
        public const string NextLink = "nextLink";
        public const string Nickname = "nickname";
        public const string NotBefore = "notBefore";
        public const string OptionalProperties = "optionalProperties";
        public const string Organization = "organization";
        /// <summary>
        /// Differs from Organization by one letter in both the member name and the string; it is a
        /// separate key, and moving a caller from one constant to the other changes the property
        /// name that is sent or read.
        /// </summary>
        public const string Orgranization = "orgranization";
        public const string Page = "page";
        public const string Parent = "parent";
        public const string ParentExternalSourceId = "parentExternalSourceId";
        public const string ParentGuid = "parentGuid";
        public const string ParentSiteId = "parentSiteId";
        public const string Password = "password";
        public const string Partial = "partial";
        public const string PointInTime = "pointInTime";
        public const string Port = "port";
        public const string Query = "query";
        public const string QuickXorHash = "quickXorHash";
        /// <summary>
        /// Distinct from SentReceivedTime below: the words come in a different order and the
        /// strings differ, so the two are not interchangeable.
        /// </summary>
        public const string ReceiveSentDateTime = "receiveSentDateTime";
        public const string Recursive = "recursive";
        public const string Rel = "rel";
        /// <summary>
        /// Hyphenated, unlike the camelCase keys around it, so it cannot be derived from a
        /// camelCase rule and must be used verbatim.
        /// </summary>
        public const string RequestId = "request-id";
        public const string RequestParameters = "requestParameters";
        public const string Requests = "requests";
        public const string Responses = "responses";
        public const string Retries = "retries";
        public const string RoutingKey = "routingKey";
        public const string Rpc = "rpc";
        public const string SaveFileToFileSystem = "saveFileToFileSystem";
        public const string Secret = "secret";
        public const string SentReceivedTime = "sentReceivedTime";
        public const string Server = "server";
        public const string Service = "service";
        public const string Services = "services";
        public const string ServiceConfig = "serviceConfig";
        public const string ServiceFeature = "serviceFeature";
        public const string Settings = "settings";
        public const string Sha1HashCode = "sha1HashCode";
        public const string Share = "share";
        public const string Site = "site";
        public const string Size = "size";
        public const string SkipToken = "skipToken";
        public const string StackTop = "stackTop";
        public const string State = "state";
        public const string Status = "status";
        public const string SubType = "subType";
        public const string Success = "success";
        public const string SyncState = "syncState";
        public const string Tags = "tags";
        public const string TempFileName = "tempFileName";
        public const string Template = "template";
        public const string ThumbnailGuid = "thumbnailGuid";
        public const string Title = "title";
        /// <summary>
        /// Each progress counter has its own Total key; TotalSkippedDirectories belongs to this
        /// group but is declared further down.
        /// </summary>
        public const string TotalDirectories = "totalDirectories";
        public const string TotalFailedObjects = "totalFailedObjects";
        public const string TotalFilesCount = "totalFilesCount";
        public const string TotalObjects = "totalObjects";
        public const string TotalProcessedDirectories = "totalProcessedDirectories";
        public const string TotalSkippedObjects = "totalSkippedObjects";
        public const string TotalSkippedSizes = "totalSkippedSizes";
        public const string TotalSuccessfulObjects = "totalSuccessfulObjects";
        public const string TotalSize = "totalSize";
        public const string Type = "type";
        public const string Types = "types";
        public const string Url = "url";
        public const string User = "user";
        public const string UserAgent = "userAgent";
        public const string UserName = "userName";
        public const string Value = "value";
        public const string Values = "values";
        public const string ValueType = "valueType";
        public const string Versions = "versions";
        public const string Weight = "weight";
        public const string WpSize = "wpSize";
        public const string Subject = "subject";
        public const string Summary = "summary";
        public const string Start = "start";
        public const string End = "end";
        public const string Recurrence = "recurrence";
        public const string GivenName = "givenName";
        public const string MiddleName = "middleName";
        public const string Surname = "surname";
        public const string EmailAddresses = "emailAddresses";
        public const string From = "from";
        public const string To = "to";
        public const string Cc = "cc";
        public const string Bcc = "bcc";
        public const string Calendar = "calendar";
        public const string Attachments = "attachments";
        public const string LicensedUsers = "licensedUsers";
        public const string Count = "count";
        /// <summary>
        /// Starts with a capital letter, as do HeartbeatInterval, RestoreDeletedSiteInterval,
        /// WebTemplate, Language and Owner. Keep the casing as written, because lookups by exact
        /// string, such as a Dictionary or JObject key, compare case-sensitively.
        /// </summary>
        public const string GraphTimeout = "GraphTimeout";
        public const string ErrorCodes = "errorCodes";
        public const string TotalSkippedDirectories = "totalSkippedDirectories";
        public const string Overall = "overall";
        public const string Request = "request";
        public const string HeartbeatInterval = "HeartbeatInterval";
        public const string RestoreDeletedSiteInterval = "RestoreDeletedSiteInterval";

        public const string BackupSize= "backupSize";
        public const string BackupTransferTime  = "backupTransferTime";

        public const string Stage = "stage";
        public const string AsyncJobGuid = "asyncJobGuid";
        public const string Finished = "finished";
        public const string WebTemplate = "WebTemplate";
        public const string Language = "Language";

        public const string Owner = "Owner";
        public const string AdditionalPropertiesMap = "additionalPropertiesMap";
        public const string TempGuid = "tempGuid";

        /// <summary>
        /// The C# names spell out ProtectedObject, but the wire strings use the short po and pov
        /// prefixes; when matching server payloads or logs, search for the string, not the constant
        /// name.
        /// </summary>
        public const string ProtectedObjectGuid = "poGuid";
        public const string ProtectedObjectVersionGuid = "povGuid";
        public const string ProtectedObjectTempGuid = "poTempGuid";
        public const string IsNewFile = "isNewFile";
        public const string WebUrl = "webUrl";
        public const string StoragePath = "storagePath";
        public const string AccountName = "accountName";
        public const string AccountKey = "accountKey";
        public const string EndpointSuffix = "endpointSuffix";
        public const string Container = "container";

        public const string Destination = "destination";
        public const string Overwrite = "overwrite";
        public const string ForceFullBackup = "forceFullBackup";
        public const string IncludeInRestore = "includeInRestore";
        public const string TaskOptions = "taskOptions";
        public const string SuccessfullyDeleted = "successfullyDeleted";
        /// <summary>
        /// Plural of ProtectedObjectGuid on the wire: poGuids against poGuid, differing only by the
        /// final s.
        /// </summary>
        public const string ProtectedObjectGuids = "poGuids";
        public const string SendNext = "sendNext";

        public const string ProtectedEntityGuid = "protectedEntityGuid";
        public const string ProtectedEntityType = "protectedEntityType";
        public const string FeatureContainerGuid = "featureContainerGuid";
        public const string StorageType = "storageType";
        public const string ArchiveBatchSize = "archiveBatchSize";
        public const string VerificationStatus = "verificationStatus";
        public const string ProtectedEntity = "protectedEntity";


        public const string LastVersionGuid = "lastVersionGuid";

        /// <summary>
        /// Like the po keys, the storage-provider keys are abbreviated on the wire, as spConfig and
        /// spConfigGuid.
        /// </summary>
        public const string StorageProviderConfig = "spConfig";
        public const string StorageProviderConfigGuid = "spConfigGuid";
        /// <summary>
        /// The only member that is not a string: an integer limit of 400, not a property name.
        /// Being an int, it is rejected by the compiler wherever a string key is expected.
        /// </summary>
        public const int NameMaxLength = 400;
    }
}

/*
 * String keys for agent configuration, task progress and statistics, protected objects, restore
 * and delete requests, storage containers, and mail, contact, calendar, Teams and chat data, plus
 * one int limit. Each member is a const, so other assemblies copy the value into their own
 * compiled code and must be rebuilt to see a change. The value, not the member name, is the text
 * any consumer matches. Renaming a member therefore changes only source references, while editing
 * a value changes the key itself.
 */
namespace JalveBex.Core.Selridor.Constants
{
    /// <summary>
    /// Most values are lower camel case. The exceptions noted below use capitals, hyphens or
    /// underscores, so copy an existing value exactly rather than deriving it from the member name.
    /// </summary>
    public static class Fields
    {
        /// <summary>
        /// Path leads the list. The members after it, up to WpSize, run roughly alphabetically, and
        /// the later blocks are grouped by topic.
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
        public const string Connection = "connection";
        public const string Constraints = "constraints";
        public const string ContactAccountType = "contactAccountType";
        public const string ContainerId = "containerId";
        public const string Content = "content";
        public const string ContentTypesEnabled = "contentTypesEnabled";
        public const string Created = "created";
        public const string CreationDate = "creationDate";
        public const string CreationTime = "creationTime";
        public const string CurrentSize = "currentSize";
        public const string CurrentSuccessfulObjects = "currentSuccessfulObjects";
        public const string CompressedLogs = "compressedLogs";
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
        public const string Initials = "initials";
        public const string DurationInSeconds = "durationInSeconds";
        public const string ElementSize = "elementSize";
        public const string Email = "email";
        public const string Enable = "enable";
        public const string Encrypted = "encrypted";
        public const string EncryptionKey = "encryptionKey";
        public const string Error = "error";
        /// <summary>
        /// Inside Fields, ErrorCode in an expression binds to this string, not to the ErrorCode
        /// enum, so reaching the enum's members from code in this class needs the enum's qualified
        /// name.
        /// </summary>
        public const string ErrorCode = "errorCode";
        public const string Errors = "errors";
        public const string Expires = "expires";
        /// <summary>
        /// Camel case here, while ProtectedObjectsEndpoint.ExternalSourceId is external-source-id.
        /// A key and a URL segment with the same member name are different strings.
        /// </summary>
        public const string ExternalSourceId = "externalSourceId";
        public const string ExternalSourceIds = "externalSourceIds";
        public const string FileId = "fileId";
        /// <summary>
        /// FilesCount and ObjectsCount hold the same text, as do DirectoryCount and DirsCount, so
        /// both members of a pair name one key. Both members of a pair cannot be case labels in one
        /// switch, because equal constant labels do not compile.
        /// </summary>
        public const string FilesCount = "filesCount";
        public const string FileSize = "fileSize";
        public const string Group = "group";
        public const string GroupExternalSourceId = "groupExternalSourceId";
        public const string GroupGuid = "groupGuid";
        public const string GroupId = "groupId";
        /// <summary>
        /// In an expression inside Fields, Guid means this string, so calling System.Guid members
        /// from this class needs the qualified type name.
        /// </summary>
        public const string Guid = "guid";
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
        /// <summary>
        /// Date and Time variants of one prefix, such as lastWriteDate and lastWriteTime or
        /// creationDate and creationTime, are separate keys and are not interchangeable.
        /// </summary>
        public const string LastWriteDate = "lastWriteDate";
        public const string LastWriteTime = "lastWriteTime";
        public const string Level = "level";
        public const string ListTemplateType = "listTemplateType";
        public const string LogFileSize = "logFileSize";
        /// <summary>
        /// Logs, Settings and State hold the same words as the AgentTasksEndpoint segments of those
        /// names, but the two classes are separate, and editing one does not affect the other.
        /// </summary>
        public const string Logs = "logs";
        public const string MailFolderDetails = "mailFolderDetails";
        public const string Message = "message";
        public const string Metadata = "metadata";
        public const string MetadataHashCode = "metadataHashCode";
        public const string Method = "method";
        public const string Name = "name";
        public const string NewExternalSourceId = "newExternalSourceId";
        public const string NextLink = "nextLink";
        public const string Nickname = "nickname";
        public const string NotBefore = "notBefore";
        /// <summary>
        /// Camel case here, while AgentTasksEndpoint.OptionalProperties is the hyphenated
        /// optional-properties.
        /// </summary>
        public const string OptionalProperties = "optionalProperties";
        public const string Organization = "organization"; // 100% correct version
        /// <summary>
        /// A separately spelled key from Organization above; data stored under one spelling is not
        /// found by a lookup that uses the other.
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
        public const string ReceiveSentDateTime = "receiveSentDateTime";
        public const string Rel = "rel";
        /// <summary>
        /// Hyphenated, unlike nearly every other key here, so it cannot be rebuilt from the member
        /// name by case conversion.
        /// </summary>
        public const string RequestId = "request-id";
        public const string RequestParameters = "requestParameters";
        public const string Requests = "requests";
        public const string Responses = "responses";
        public const string Retries = "retries";
        public const string RoutingKey = "routingKey";
        public const string Rpc = "rpc";
        public const string SchemaXml = "schemaXml";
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
        public const string ShowInSiteNawigation = "showInSiteNawigation";
        public const string Site = "site";
        /// <summary>
        /// Begins with a capital letter, as do GraphTimeout, HeartbeatInterval,
        /// RestoreDeletedSiteInterval, WebTemplate, Language, Owner and Owners below. Copy such
        /// values exactly rather than lower-casing them.
        /// </summary>
        public const string SiteAssets = "SiteAssets";
        public const string SiteUrl = "siteUrl";
        public const string Size = "size";
        public const string SkipToken = "skipToken";
        public const string SortingPriority = "sortingPriority";
        public const string StackTop = "stackTop";
        public const string State = "state";
        public const string Status = "status";
        public const string StorageTimeNonArchivedLogs = "storageTimeNonArchivedLogs";
        public const string SubType = "subType";
        public const string Success = "success";
        public const string SyncState = "syncState";
        public const string Tags = "tags";
        /// <summary>
        /// In an expression inside Fields, Task means this string, so any use of the Task type's
        /// static members in this class needs the full type name.
        /// </summary>
        public const string Task = "task";
        public const string TempFileName = "tempFileName";
        public const string Template = "template";
        public const string TemplateFeatureId = "templateFeatureId";
        public const string ThumbnailGuid = "thumbnailGuid";
        public const string Title = "title";
        /// <summary>
        /// The Total keys carry the total prefix in both name and value. TotalSkippedDirectories is
        /// declared further down, outside this alphabetical run.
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
        /// <summary>
        /// The delta keys follow the Total run rather than sitting in their alphabetical place.
        /// </summary>
        public const string DeltaSuccessfulObjects = "deltaSuccessfulObjects";
        public const string DeltaSize = "deltaSize";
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
        public const string WellKnownName = "wellKnownName";
        public const string WpSize = "wpSize";

        /// <summary>
        /// From here on the order is by topic, with some groups marked by section comments and
        /// others unmarked.
        /// </summary>
        public const string Subject = "subject";
        public const string Summary = "summary";
        public const string Start = "start";
        public const string End = "end";
        public const string Recurrence = "recurrence";
        public const string ReadOnly = "readOnly";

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
        public const string HasAttachment = "hasAttachment";
        public const string LicensedUsers = "licensedUsers";
        public const string Count = "count";
        public const string GraphTimeout = "GraphTimeout";
        /// <summary>
        /// Differs from GraphTimeout above in both prefix and case; the two name different keys.
        /// </summary>
        public const string Timeout = "timeout";
        /// <summary>
        /// This is the camel-case errorCodes; the snake-case error_codes is
        /// ErrorCodesWithUnderscore further down.
        /// </summary>
        public const string ErrorCodes = "errorCodes";
        public const string TotalSkippedDirectories = "totalSkippedDirectories";
        public const string Overall = "overall";
        public const string Request = "request";
        public const string HeartbeatInterval = "HeartbeatInterval";
        public const string RestoreDeletedSiteInterval = "RestoreDeletedSiteInterval";
        public const string BackupSize = "backupSize";
        public const string BackupTransferTime = "backupTransferTime";
        public const string BackupDestination = "backupDestination";
        public const string Stage = "stage";
        public const string AsyncJobGuid = "asyncJobGuid";
        public const string Finished = "finished";
        public const string WebTemplate = "WebTemplate";
        public const string Language = "Language";
        public const string Owner = "Owner";
        public const string Owners = "Owners";

        public const string AdditionalPropertiesMap = "additionalPropertiesMap";
        public const string TempGuid = "tempGuid";

        //RabbitMQ Temp
        public const string ProtectedObjectGuid = "poGuid";
        /// <summary>
        /// The protected object keys in this block are abbreviations, so poGuid, povGuid and
        /// poTempGuid do not spell out their member names. ProtectedObjectGuids below uses the same
        /// form, poGuids.
        /// </summary>
        public const string ProtectedObjectVersionGuid = "povGuid";
        public const string ProtectedObjectTempGuid = "poTempGuid";
        public const string IsNewFile = "isNewFile";
        public const string WebUrl = "webUrl";
        public const string StoragePath = "storagePath";
        public const string AccountName = "accountName";
        public const string AccountKey = "accountKey";
        public const string EndpointSuffix = "endpointSuffix";
        //end RabbitMQ Temp

        // RestoreRequest
        public const string Container = "container";
        public const string Destination = "destination";
        public const string DestinationExternalSourceId = "destinationExternalSourceId";
        public const string DestinationExternalEmail = "destinationExternalEmail";
        public const string Overwrite = "overwrite";
        /// <summary>
        /// ForceFullBackup, Overwrite and IncludeInRestore share member names with
        /// RequestParameterNames. These strings begin in lower case while the enum names begin in
        /// upper case, so the two match only in a case-insensitive comparison.
        /// </summary>
        public const string ForceFullBackup = "forceFullBackup";
        public const string IncludeInRestore = "includeInRestore";
        public const string TaskOptions = "taskOptions";

        //DeleteProtectedObjectsRequest
        public const string SuccessfullyDeleted = "successfullyDeleted";
        public const string ProtectedObjectGuids = "poGuids";
        public const string SendNext = "sendNext";

        //FeatureContainerProtectedEntityMap
        public const string ProtectedEntityGuid = "protectedEntityGuid";
        public const string ProtectedEntityType = "protectedEntityType";
        public const string FeatureContainerGuid = "featureContainerGuid";

        //AgentConfig
        public const string AgentConfig = "agentConfig";
        public const string JobsConfig = "jobsConfig";
        public const string TasksConfig = "tasksConfig";
        public const string LogsConfig = "logsConfig";
        public const string TimeoutConfig = "timeoutConfig";

        //ContainerInfo
        public const string AccessKey = "accessKey";
        public const string AccessSecret = "accessSecret";
        public const string BucketName = "bucketName";
        public const string Region = "region";
        public const string EndpointUrl = "endpointUrl";
        public const string PathStyleAccess = "pathStyleAccess";
        
        //GraphBatchResponse
        public const string Items = "items";
        public const string Contacts = "contacts"; // DO NOT CHANGE - NEED FOR JSON DESERIALIZATION!

        //RalrevioUserContactWithMultipleEmails
        public const string Categories = "categories";
        public const string Birthday = "birthday";
        public const string BusinessAddress = "businessAddress";
        public const string BusinessHomePage = "businessHomePage";
        public const string BusinessPhones = "businessPhones";
        public const string Children = "children";
        public const string CompanyName = "companyName";
        public const string Department = "department";
        public const string FileAs = "fileAs";
        public const string Generation = "generation";
        public const string HomeAddress = "homeAddress";
        public const string HomePhones = "homePhones";
        public const string ImAddresses = "imAddresses";
        public const string JobTitle = "jobTitle";
        public const string Manager = "manager";
        public const string MobilePhone = "mobilePhone";
        public const string OfficeLocation = "officeLocation";
        public const string OtherAddress = "otherAddress";
        public const string Profession = "profession";
        public const string SpouseName = "spouseName";

        //AgentHeartbeat
        public const string ArchiveBatchSize = "archiveBatchSize";

        //ProtectedEntityBackupStats
        public const string VerificationStatus = "verificationStatus";
        public const string ProtectedEntity = "protectedEntity";
        public const string LastVersionGuid = "lastVersionGuid";
        public const string AgentConfigUpdateTime = "agentConfigUpdateTime";

        //DirectoryStat
        public const string DirectoryCount = "dirsCount";
        public const string ObjectsCount = "filesCount";

        //SearchResult
        public const string Client = "client";

        //Message Teams
        public const string IdChannel = "idChannel";
        public const string IdTeam = "idTeam";
        public const string IdMessage = "idMessage";
        public const string IdParentMessage = "idParentMessage";
        public const string ChannelType = "channelType";
        public const string Teams = "teams";

        //Teams Tabs
        public const string TeamsTabApp = "teamsApp";
        public const string TeamsTabConfiguration = "configuration";

        //Team
        public const string TeamsGroup = "teamsGroup";
        public const string TeamSite = "teamSite";
        public const string TeamsMemberSettings = "memberSettings";
        public const string TeamsGuestSettings = "guestSettings";
        public const string TeamsMessagingSettings = "messagingSettings";
        public const string TeamsFunSettings = "funSettings";
        public const string Specialization = "specialization";
        public const string Visibility = "visibility";
        public const string IsFavoriteByDefault = "isFavoriteByDefault";
        public const string MembershipType = "membershipType";
        /// <summary>
        /// Separate from created and creationTime above; each spelling is its own key.
        /// </summary>
        public const string CreatedDateTime = "createdDateTime";
        public const string FilesFolder = "filesFolder";
        public const string DriveId = "driveId";
        public const string Roles = "roles";
        public const string UserId = "userId";

        //Chat
        public const string ChatId = "chatId";
        public const string Topic = "topic";

        //StorageSession
        public const string StorageSession = "storageSession";
        public const string SessionId = "sessionId";

        public const string BackupPath = "backupPath";
        public const string MountPoint = "mountPoint";
        public const string SessionGuid = "sessionGuid";
        public const string SpConfigGuid = "spConfigGuid";
        public const string Session = "session";
        //DataVerificationState
        public const string Correct = "correct";
        public const string Fixed = "fixed";
        public const string Corrupted = "corrupted";
        /// <summary>
        /// Failed here is the string failed, unrelated to the JobStatus.Failed enum member despite
        /// the shared name.
        /// </summary>
        public const string Failed = "failed";

        public const string SeriesMaterId = "seriesMaterId";

        public const string Members = "members";

        public const string FilterUser = "filterUser";

        // special cases
        public const string ErrorDescriptionWithUnderscore = "error_description";
        public const string ErrorCodesWithUnderscore = "error_codes";
        public const string Timestamp = "timestamp";
        public const string TraceIdWithUnderscore = "trace_id";
        public const string CorrelationIdWithUnderscore = "correlation_id";
        public const string ErrorUriWithUnderscore = "error_uri";

        public const string ModificationTime = "modificationTime";
        public const string TransferGuid = "transferGuid";
        public const string BackupTime = "backupTime";

        public const string DirsCount = "dirsCount";

        /// <summary>
        /// Also snake case, though neither this member nor ProfilePhoto carries a WithUnderscore
        /// suffix.
        /// </summary>
        public const string ExternalApi = "external_api";

        public const string ProfilePhoto = "profile_photo";

        /// <summary>
        /// The only int in the class, with value 400. As a const, it can serve where a constant
        /// expression is required, such as an attribute argument or a switch label.
        /// </summary>
        public const int NameMaxLength = 400;
    }
}

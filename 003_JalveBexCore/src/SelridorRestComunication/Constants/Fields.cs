/*
 * Collects string constants that name fields and settings, together with one numeric limit. Most
 * values are camelCase forms of their identifiers, such as DisplayName holding "displayName", but
 * some keep PascalCase or a hyphen, so each value has to be read rather than inferred from its
 * name. Being const, every value is copied into each referencing assembly when that assembly is
 * built, so a changed value reaches other assemblies only after they are rebuilt.
 */
namespace JalveBex.Core.SelridorRestComunication.Constants
{
    /// <summary>
    /// A static class cannot be instantiated or inherited; it holds only constants, so it has no
    /// state or behaviour, and members are reached as Fields.Name and the like.
    /// </summary>
    public static class Fields
    {
        /// <summary>
        /// Path stands ahead of the largely alphabetical run that follows, so a search for an
        /// existing key should cover it, and the later blocks, before a duplicate value is added.
        /// </summary>
        public const string Path = "path";
        public const string _Links = "_links";
        public const string Account = "account";
        public const string Action = "action";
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
        /// <summary>
        /// CreationDate and CreationTime are separate strings, as are LastWriteDate and
        /// LastWriteTime further down; picking the wrong one of a pair still compiles but names a
        /// different field.
        /// </summary>
        public const string CreationDate = "creationDate";
        public const string CreationTime = "creationTime";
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
        /// <summary>
        /// EncryptionKey, Iv, Password and Secret hold only field names; no key material or
        /// credential value is stored in this class.
        /// </summary>
        public const string EncryptionKey = "encryptionKey";
        public const string Error = "error";
        public const string ErrorCode = "errorCode";
        public const string Errors = "errors";
        public const string Expires = "expires";
        public const string ExternalSourceId = "externalSourceId";
        /// <summary>
        /// Singular and plural forms such as ExternalSourceId and ExternalSourceIds, Error and
        /// Errors, or Value and Values are distinct keys; each string matches only itself.
        /// </summary>
        public const string ExternalSourceIds = "externalSourceIds";
        public const string FileId = "fileId";
        public const string FilesCount = "filesCount";
        public const string FileSize = "fileSize";
        public const string Group = "group";
        /// <summary>
        /// GroupExternalSourceId, GroupGuid and GroupId are three separate keys; the Parent
        /// constants below follow the same split into external source id, guid and id-style keys.
        /// </summary>
        public const string GroupExternalSourceId = "groupExternalSourceId";
        public const string GroupGuid = "groupGuid";
        public const string GroupId = "groupId";
        public const string Guid = "guid";
        /// <summary>
        /// HashCode, MetadataHashCode, QuickXorHash and Sha1HashCode name four different fields,
        /// and one cannot stand in for another.
        /// </summary>
        public const string HashCode = "hashCode";
        public const string Headers = "headers";
        public const string Hidden = "hidden";
        public const string HostName = "hostName";
        public const string Href = "href";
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
        /// <summary>
        /// NameMaxLength is an int with value 400, a limit rather than a key, so it cannot be
        /// passed where these string constants are expected.
        /// </summary>
        public const int NameMaxLength = 400;
        public const string NewExternalSourceId = "newExternalSourceId";
        public const string NextLink = "nextLink";
        public const string Nickname = "nickname";
        public const string NotBefore = "notBefore";
        public const string OptionalProperties = "optionalProperties";
        public const string Organization = "organization";
        /// <summary>
        /// Organization and Orgranization hold different strings, so a key built from one does not
        /// equal a key built from the other.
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
        /// ReceiveSentDateTime and SentReceivedTime are two separate keys with reversed word order;
        /// each matches only its own string.
        /// </summary>
        public const string ReceiveSentDateTime = "receiveSentDateTime";
        public const string Recursive = "recursive";
        public const string Rel = "rel";
        /// <summary>
        /// RequestId is hyphenated as "request-id" rather than camelCase, so it cannot be derived
        /// from its identifier the way its neighbours can.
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
        public const string Tags = "tags";
        public const string TempFileName = "tempFileName";
        public const string Template = "template";
        public const string ThumbnailGuid = "thumbnailGuid";
        /// <summary>
        /// The Total constants run from TotalDirectories to TotalSize in rough alphabetical order,
        /// each a distinct key.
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

        /// <summary>
        /// From here on the constants are grouped in blocks, some headed by a comment, rather than
        /// kept in alphabetical order.
        /// </summary>
        public const string Subject = "subject";
        public const string Summary = "summary";
        public const string Start = "start";
        public const string End = "end";
        public const string Recurrence = "recurrence";
        // Office 365 Contact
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
        /// GraphTimeout keeps PascalCase in its value, as do HeartbeatInterval,
        /// RestoreDeletedSiteInterval, WebTemplate, Language and Owner below; a case-sensitive
        /// match against a camelCase spelling such as "graphTimeout" fails.
        /// </summary>
        public const string GraphTimeout = "GraphTimeout";
        public const string ErrorCodes = "errorCodes";
        /// <summary>
        /// TotalSkippedDirectories is declared apart from the other Total constants above, so a
        /// search of that run alone misses it.
        /// </summary>
        public const string TotalSkippedDirectories = "totalSkippedDirectories";
        public const string Overall = "overall";
        public const string Request = "request";
        public const string HeartbeatInterval = "HeartbeatInterval";
        public const string RestoreDeletedSiteInterval = "RestoreDeletedSiteInterval";

        //OneDrive
        public const string BackupSize = "backupSize";
        public const string BackupTransferTime = "backupTransferTime";
        public const string Stage = "stage";
        public const string AsyncJobGuid = "asyncJobGuid";
        public const string Finished = "finished";

        /// <summary>
        /// These three values match their identifiers exactly, including the leading capital,
        /// unlike the camelCase constants earlier in the class.
        /// </summary>
        public const string WebTemplate = "WebTemplate";
        public const string Language = "Language";
        public const string Owner = "Owner";
    }
}

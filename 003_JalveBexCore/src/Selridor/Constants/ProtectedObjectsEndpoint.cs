/*
 * URL segments for protected object requests: the agent/protected-objects root plus lower-case,
 * hyphenated action and sub-resource segments.
 */
namespace JalveBex.Core.Selridor.Constants
{
    public static class ProtectedObjectsEndpoint
    {
        /// <summary>
        /// Only this value carries the agent/ prefix.
        /// </summary>
        public const string BaseEndpoint = "agent/protected-objects";
        public const string Versions = "versions";
        public const string Temp = "temp";
        public const string SubmitTemp = "submit-temp";
        public const string Async = "async";
        public const string DeleteTaskProcessing = "delete-task-processing";
        /// <summary>
        /// Hyphenated here, while Fields.ExternalSourceId is the camel-case externalSourceId; the
        /// two strings are not interchangeable.
        /// </summary>
        public const string ExternalSourceId = "external-source-id";
        public const string Move = "move";
        public const string ChildrenWithVersion = "children-with-versions";
        public const string CountRecursive = "count-recursive";
        public const string Children = "children";
        public const string DataProtector = "data-protector";
        public const string WithDirectory = "with-directory";
        public const string EventOccurrence = "event-occurrence";
        public const string Preview = "preview";
        /// <summary>
        /// DirMetadata and FileMetadata already contain a slash, so each spans two path segments,
        /// unlike the single-segment values around them.
        /// </summary>
        public const string DirMetadata = "dir/metatada";
        public const string FileMetadata = "file/metadata";
        public const string Transfer = "transfer";
        public const string TransferFinished = "transfer-finished";
        public const string DataVerificationStatus = "data-verification-status";
    }
}

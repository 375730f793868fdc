/*
 * Base endpoint path for protected objects, together with the path segments used after it; each
 * segment is a lowercase word or a hyphen-separated word sequence.
 */
namespace JalveBex.Core.SelridorRestCommunication.Constants
{
    public static class ProtectedObjects
    {
        #region Base Endpoint

        public static readonly string BaseEndpoint = "protected-objects";

        public static readonly string Children = "children";

        public static readonly string Content = "content";

        /// <summary>
        /// used to search for Protected objects
        /// </summary>
        public static readonly string Search = "search";

        public static readonly string Versions = "versions";

        public static readonly string Temp = "temp";

        public static readonly string SubmitTemp = "submit-temp";

        public static readonly string Async = "async";

        /// <summary>
        /// A single hyphenated segment, not a path with several parts.
        /// </summary>
        public static readonly string DeleteTaskProcessing = "delete-task-processing";

        public static readonly string ExternalSourceId = "external-source-id";

        public static readonly string Move = "move";
        
        /// <summary>
        /// The value says "versions" in the plural, while the field name uses Version.
        /// </summary>
        public static readonly string ChildrenWithVersion = "children-with-versions";
        #endregion
    }
}

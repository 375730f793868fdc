/*
 * Header names for requests exchanged with the server, kept as static string fields so every
 * caller uses one spelling. Most are custom headers under the JalveBex- prefix. Only the string
 * values matter on the wire; the field names are labels for code.
 */
namespace JalveBex.Core.SelridorRestCommunication
{
    public class HttpHeaderKey
    {
        /// <summary>
        /// Lower case, which still matches Content-Type because HTTP header names are compared
        /// without regard to case.
        /// </summary>
        public static string CONTENT_TYPE = "content-type";
        public static string JALVEBEX_AGENT_GUID = "JalveBex-agent-guid";
        public static string JALVEBEX_CHECKSUM = "JalveBex-checksum";
        public static string JALVEBEX_DISPLAY_NAME = "JalveBex-display-name";
        public static string JALVEBEX_EHASHCODE = "JalveBex-ehashcode";
        public static string JALVEBEX_HASHCODE = "JalveBex-hashcode";
        public static string JALVEBEX_LANGUAGE = "JalveBex-language";
        public static string JALVEBEX_LENGTH = "JalveBex-length";
        public static string JALVEBEX_MODIFICATION_TIME = "JalveBex-modification-time";
        public static string JALVEBEX_OPERATION = "JalveBex-operation";
        public static string JALVEBEX_PHONE_NUMBER = "JalveBex-phone-number";
        public static string JALVEBEX_PROGRESS = "JalveBex-progress";
        public static string JALVEBEX_PROGRESS_SIZE = "JalveBex-progress-size";
        public static string JALVEBEX_SENT_RECEIVED_TIME = "JalveBex-sent-received-time";
        public static string JALVEBEX_SESSION = "JalveBex-session";
        public static string JALVEBEX_SOURCE_PATH = "JalveBex-source-path";
        public static string JALVEBEX_TASK_GUID = "JalveBex-task-guid";
        public static string JALVEBEX_TOTAL_LENGTH = "JalveBex-total-length";
        public static string JALVEBEX_HASH_QUICKXORHASH = "JalveBex-hash-quickxorhash";
        /// <summary>
        /// The value is written servicefeature with no hyphen between the two words, so it differs
        /// in shape from the field name.
        /// </summary>
        public static string JALVEBEX_SERVICE_FEATURE_GUID = "JalveBex-servicefeature-guid";
    }
}

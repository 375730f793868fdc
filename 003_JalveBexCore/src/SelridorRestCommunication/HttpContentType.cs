/*
 * Media-type strings shared by the communication code; the logging handler compares bodies against
 * CONTENT_TYPE_JSON to decide whether to log them.
 */
namespace JalveBex.Core.SelridorRestCommunication
{
    public class HttpContentType
    {
        public static readonly string CONTENT_TYPE_BINARY = "application/octet-stream";
        public static readonly string CONTENT_TYPE_JSON = "application/json";
        public static readonly string CONTENT_TYPE_VDN_JALVEBEX_V1_JSON = "application/vnd.jalvebex.v1+json";

        public static string CONTENT_TYPE_JSON_UTF8 = "application/json; charset=utf-8";
    }
}

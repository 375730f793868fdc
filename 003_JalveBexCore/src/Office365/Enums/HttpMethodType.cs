/*
 * HTTP verbs declared alphabetically, so DELETE is 0, the default.
 */
namespace JalveBex.Core.Office365.Enums;

public enum HttpMethodType
{
    DELETE,
    GET,
    HEAD,
    OPTIONS,
    PATCH,
    POST,
    PUT,
    TRACE
}

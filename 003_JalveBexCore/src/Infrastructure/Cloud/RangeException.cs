/*
 * Empty marker exception the server-exception handler throws for HTTP 416 responses.
 */
namespace JalveBex.Core.Infrastructure.Cloud;

internal class RangeException : Exception
{
}

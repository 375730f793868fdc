/*
 * Picks a message's timestamp: sent time first, then received, then created, and finally the
 * current time. The result is returned as Unix milliseconds in UTC.
 */
using JalveBex.Core.Office365.Infrastructure.Models;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

public static class MessageExtensions
{
    public static long SentReceivedTimeOrDefault(this MessageItem message)
    {
        var SentReceivedTime = message.DateTimeSent?.ToUniversalTime() ??
                               message.DateTimeReceived?.ToUniversalTime() ??
                               message.DateTimeCreated?.ToUniversalTime() ??
                               DateTime.UtcNow;
        
        // The value is already UTC, so a second ToUniversalTime leaves it unchanged; one second
        // after the Unix epoch gives 1000.
        var SentReceivedTimeTimeUTCMillis = new DateTimeOffset(SentReceivedTime.ToUniversalTime()).ToUnixTimeMilliseconds();
        return SentReceivedTimeTimeUTCMillis;
    }
}

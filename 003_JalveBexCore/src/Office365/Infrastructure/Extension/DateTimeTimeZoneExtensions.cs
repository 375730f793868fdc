using Microsoft.Graph;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

public static class DateTimeTimeZoneExtensions
{
    /// <summary>
    /// Uses the zone's base offset and ignores daylight saving, so times inside a daylight period
    /// come out an hour off from the real local offset. Zone ids that are not found throw
    /// TimeZoneNotFoundException.
    /// </summary>
    public static DateTimeOffset ToDateTimeOffset(this DateTimeTimeZone value)
    {
        var time = DateTime.Parse(value.DateTime);
        TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(value.TimeZone);
        return new DateTimeOffset(time, zone.BaseUtcOffset);
    }
}

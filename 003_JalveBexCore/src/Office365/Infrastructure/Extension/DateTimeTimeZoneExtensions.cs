using Microsoft.Graph;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

public static class DateTimeTimeZoneExtensions
{
    /// <summary>
    /// Uses the zone's offset in effect at the given time, including daylight saving. Zone ids that are not found throw
    /// TimeZoneNotFoundException.
    /// </summary>
    public static DateTimeOffset ToDateTimeOffset(this DateTimeTimeZone value)
    {
        var time = DateTime.Parse(value.DateTime);
        TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(value.TimeZone);
        return new DateTimeOffset(time, zone.GetUtcOffset(time));
    }
}

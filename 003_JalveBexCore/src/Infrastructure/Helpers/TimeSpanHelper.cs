/*
 * Scales a TimeSpan by a double through its tick count.
 */
namespace JalveBex.Core.Infrastructure.Helpers;

public static class TimeSpanHelper
{
    public static TimeSpan Divide(TimeSpan value, double divisor)
    {
        // Fractional ticks are truncated. Out-of-range results, NaN, and infinity from a zero
        // divisor throw OverflowException in the checked cast.
        return TimeSpan.FromTicks(checked((long)(value.Ticks / divisor)));
    }

    public static TimeSpan Multiply(TimeSpan value, double factor)
    {
        return TimeSpan.FromTicks(checked((long)(value.Ticks * factor)));
    }
}

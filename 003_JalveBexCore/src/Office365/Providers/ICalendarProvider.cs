using Microsoft.Graph;

namespace JalveBex.Core.Office365.Providers;

/// <summary>
/// The calendars of a user (<see cref="CalendarProvider"/>).
/// </summary>
public interface ICalendarProvider : IProviderBase<Calendar>
{
}

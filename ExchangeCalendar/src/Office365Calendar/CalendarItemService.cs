using System;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);

public static class CalendarItemService
{
    /// <summary>
    /// The event's start and end in the given zone, clipped to the range; null when the event lies
    /// outside it.
    /// </summary>
    public static CalendarItemTimes GetTimes(Office365CalendarEvent item, TimeZoneInfo timeZone, DateTime from, DateTime to)
    {
        var start = ToZone(item.Start, timeZone);
        var end = ToZone(item.End, timeZone);
        if (start >= to || end <= from)
            return null;

        return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
    }

    private static DateTime ToZone(Office365DateTimeTimeZone time, TimeZoneInfo timeZone) =>
        TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified),
            TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone ?? "UTC"), timeZone);
}

public static class Constants
{
    /// <summary>The group of a legacy account's events, and of the default calendar's when none is selected.</summary>
    public const string NameOfDefaultGroup = "Calendar";
}

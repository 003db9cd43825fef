using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

/// <summary>A calendar of the signed-in user, as Microsoft Graph lists it.</summary>
public class Office365CalendarData
{
    public string Id { get; set; }
    public string Name { get; set; }

    /// <summary>"#RRGGBB", or empty when the calendar has no colour of its own.</summary>
    [JsonPropertyName("hexColor")]
    public string Color { get; set; }

    [JsonPropertyName("isDefaultCalendar")]
    public bool IsDefault { get; set; }
}

/// <summary>An event of a calendar view; its times are given with the zone they are in.</summary>
public class Office365CalendarEvent
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public bool IsAllDay { get; set; }
    public Office365DateTimeTimeZone Start { get; set; }
    public Office365DateTimeTimeZone End { get; set; }
    public Office365Location Location { get; set; }
    public List<string> Categories { get; set; }
}

public class Office365DateTimeTimeZone
{
    public DateTime DateTime { get; set; }
    public string TimeZone { get; set; }
}

public class Office365Location
{
    public string DisplayName { get; set; }
}

/// <summary>The mailbox's time zone setting, a time zone id.</summary>
public class Office365TimeZone
{
    [JsonPropertyName("value")]
    public string TimeZone { get; set; }
}

public class CalendarWithItems(Office365CalendarData calendarData, Office365CalendarEvent[] items)
{
    public Office365CalendarData CalendarData { get; } = calendarData;
    public Office365CalendarEvent[] Items { get; } = items;
}

// Stand-in for the remote calendar services: the calendars and events that the server stand-in
// holds, read from a JSON data file, and the credentials it expects.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalendarServer;

public class CalendarData
{
    /// <summary>The bearer token that Google and Graph requests must carry.</summary>
    public string AccessToken { get; set; }
    /// <summary>The user name and password that Exchange Web Services requests must carry.</summary>
    public string UserName { get; set; }
    public string Password { get; set; }
    /// <summary>When set, Graph answers that the mailbox is not licensed for the service.</summary>
    public bool NotLicensed { get; set; }
    /// <summary>The mailbox's time zone, a system time zone id.</summary>
    public string TimeZone { get; set; } = "UTC";
    public List<CalendarEntry> Calendars { get; set; } = [];

    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static CalendarData Load(string path) => JsonSerializer.Deserialize<CalendarData>(File.ReadAllText(path), JsonOptions);
}

public class CalendarEntry
{
    public string Id { get; set; }
    public string Name { get; set; }
    /// <summary>"#RRGGBB".</summary>
    public string Color { get; set; }
    public bool IsDefault { get; set; }
    public List<EventEntry> Events { get; set; } = [];
}

public class EventEntry
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public List<string> Categories { get; set; }
    public bool IsAllDay { get; set; }
    /// <summary>A timed event's start and end carry their offset; an all-day event's are dates, its end the day after.</summary>
    public DateTimeOffset Start { get; set; }
    public DateTimeOffset End { get; set; }

    public bool Overlaps(DateTimeOffset from, DateTimeOffset to) => Start < to && End > from;
}

/*
 * Plain data describing one selected calendar: its name, colour value and identifier.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendar
{
    public string Name { get; set; }

    public int Color { get; set; }

    public string OutlookCalendarId { get; set; }
}

/*
 * Pairs a Name with an Id; both must be set at creation.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarFolder
{
    public required string Name { get; set; }
    public required string Id { get; set; }
}

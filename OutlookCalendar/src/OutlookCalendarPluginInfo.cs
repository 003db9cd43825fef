/*
 * Republishes OutlookCalendarPlugin.TimelineTypeName as a constant under a nested Settings class.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

public static class OutlookCalendarPluginInfo
{
    public static class Settings
    {
        public const string TimelineTypeName = OutlookCalendarPlugin.TimelineTypeName;
    }
}

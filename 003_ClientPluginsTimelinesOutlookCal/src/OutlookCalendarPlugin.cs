using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";
        public const string SourceTypeName = "ManicTime/OutlookCalendar";

        /// <summary>
        /// The timeline type uses the same string as the source type.
        /// </summary>
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
    }
}

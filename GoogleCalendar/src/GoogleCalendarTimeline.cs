/*
 * Timeline subclass that keeps a group color and a list of calendars to show as named entries in
 * the base class's Properties store. Its constructor only passes its arguments to the base.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline
        : Timeline
    {
        /// <summary>
        /// Getter and setter use the same key, so a value set here is read back under that name.
        /// </summary>
        public int GroupColor { get => GetPropertyValueOrDefault<int>("GroupColor"); set => Properties["GroupColor"] = value; }
        public string[] CalendarsToShow { get => GetPropertyValueOrDefault<string[]>("CalendarsToShow"); set => Properties["CalendarsToShow"] = value; }
    
	
        public GoogleCalendarTimeline(
		TimelineType timelineType,
		string typeName,
		string genericTypeName,
    Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}

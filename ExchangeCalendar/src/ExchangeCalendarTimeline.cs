/*
 * Adds typed properties to the base timeline, each backed by the inherited Properties dictionary
 * under a key made by nameof from the property's own name. Renaming a property therefore changes
 * the key it reads and writes.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            get => GetPropertyValueOrDefault<int>(nameof(Color));
            set => Properties[nameof(Color)] = value;
        }

        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
            set => Properties[nameof(AccessToken)] = value;
        }

        /// <summary>
        /// The token cache is stored as an int array.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
            set => Properties[nameof(SerializedTokenCache)] = value;
        }

        /// <summary>
        /// Stored as a string, so callers must format and parse the timestamp themselves.
        /// </summary>
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
            set => Properties[nameof(ValidUntilUtc)] = value;
        }

        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
            set => Properties[nameof(SerializedTokenCacheFormat)] = value;
        }

        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId));
            set => Properties[nameof(ExchangeCalendarId)] = value;
        }

        public string[] SelectedCalendars
        {
            get => GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars));
            set => Properties[nameof(SelectedCalendars)] = value;
        }
        /// <summary>
        /// Passes every argument straight to the base constructor and sets no properties, so each
        /// one starts unset.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}

/*
 * Timeline whose calendar list and category flag live in the base timeline's property store; each
 * getter supplies a default on first read and writes it back.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{
    /// <summary>In seconds.</summary>
    public const int DefaultUpdateInterval = 300;

    public List<OutlookCalendar> OutlookCalendars
    {
        get
        {
            // A missing list is replaced by a new empty one and stored back, so items added to the
            // returned list remain in the store.
            var outlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars));
            if (outlookCalendars == null)
                OutlookCalendars = outlookCalendars = new List<OutlookCalendar>();
            return outlookCalendars;
        }
        set => Properties[nameof(OutlookCalendars)] = value;
    }

    public bool UseCategories
    {
        get
        {
            // Nullable read separates an absent value from a stored false; absent means the
            // default true, which is saved first.
            var useCategories = GetPropertyValueOrDefault<bool?>(nameof(UseCategories));
            if (useCategories != null)
                return useCategories.Value;

            UseCategories = true;
            return true;
        }
        set => Properties[nameof(UseCategories)] = value;
    }

    public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
        Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName,
        getDefaultDisplayName)
    {
    }
}

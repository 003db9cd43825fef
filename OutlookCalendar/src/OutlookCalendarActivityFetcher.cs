/*
 * Lazily lists the activities of an Outlook calendar timeline for a range of dates given as
 * yyyyMMdd integers. Each day is imported separately through OutlookCalendarImporter, using that
 * day's start and end shifted by the configured day-start shift. New groups and activities come
 * from the entity factory tied to the timeline. Nothing is read until the result is enumerated.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GlobalAppSettings globalAppSettings;

    public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, DefaultNodeBehavior defaultNodeBehavior)
    {
        // The cast throws for any other timeline type, but because this is an iterator the
        // exception surfaces on the first MoveNext rather than at the call.
        var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

        // Read once per enumeration, so every day in one pass uses the same shift even if settings
        // change midway.
        var startShift = globalAppSettings.GetSnapshot().GetDayStartShift();

        // Walks from endDate back to startDate one calendar day at a time, so days come out newest
        // first; if startDate is after endDate, nothing is returned.
        for (var i = endDate; i >= startDate; i = int.Parse(i.AsStartDateTime(TimeSpan.Zero).AddDays(-1).ToString("yyyyMMdd", CultureInfo.InvariantCulture)))
        {
            // The step uses TimeSpan.Zero so it moves by whole calendar days, while the import
            // window uses the shift, so a shifted day can reach into the next calendar date.
            var events = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories, () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline), () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), i.AsStartDateTime(startShift), i.AsEndDateTime(startShift), startShift);
            // Sorting by end time descending within each day matches the newest-first day order of
            // the loop.
            foreach (var activity in events.OrderByDescending(a => a.EndTime))
                yield return activity;
        }
    }
}

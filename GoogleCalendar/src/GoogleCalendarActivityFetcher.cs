/*
 * Supplies a Google Calendar timeline's events as activities for a range of days, asking
 * GoogleCalendarImporter for one day at a time. Each day's window is bounded by the day-start
 * shift from the global app settings. The importer builds groups and activities through the
 * timeline entity factory.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Time;
using Finkit.ManicTime.Shared.DayStartShifting;
using ClientPlugins.Timelines.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;
    private readonly GlobalAppSettings _globalAppSettings;

    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Walks the range from endDate down to startDate inclusive, one calendar day at a time, so days
    /// come out newest first; if startDate is greater than endDate nothing is yielded.
    /// </summary>
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        // The iterator body runs only when enumerated, so a timeline that is not a
        // GoogleCalendarTimeline throws here on the first MoveNext rather than at the call.
        var googleCalendarTimeline = (GoogleCalendarTimeline)timeline;
        // The shift is read once per enumeration, so a settings change applies only to the next
        // call.
        DayStartShift dayStartShift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
        // The step goes through DateTime rather than subtracting 1 from the integer, so month and
        // year ends roll back to a real previous day instead of a day 00. The zero shift keeps
        // this stepping on plain calendar days.
        for (var date = endDate; date >= startDate; date = int.Parse(WindowsDayStartShiftHelper.AsStartDateTime(date, TimeSpan.Zero).AddDays(-1).ToString("yyyyMMdd", CultureInfo.InvariantCulture)))
        {
            var relevantEvents = _googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey, createGroup: () => _timelineEntityFactory.Create<Group>(timeline), createActivity: () => _timelineEntityFactory.Create<Activity>(timeline), calendarIds: googleCalendarTimeline.CalendarsToShow, from: WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift), to: WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift));
            // Within a day, events come out latest end time first, which keeps the newest-first
            // order inside each day.
            foreach(var evt in relevantEvents.OrderByDescending(x => x.EndTime))
            {
                yield return evt;
            }
        }
    }
}

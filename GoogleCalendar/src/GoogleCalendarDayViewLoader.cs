/*
 * Loads Google Calendar events for the day view on a background work item. Each timeline is
 * reported through the completion callback as soon as its events arrive, rather than once for the
 * whole batch.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;

    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // The load is queued as a work item, so BeginLoad returns before any result is reported.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var t in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        // Each timeline gets its own single-entry result with its events over the
                        // whole requested local range, an empty folder array and a null third
                        // argument.
                        onLoadComplete(new[] { t }.ToDictionary(x => x, x => new DayViewLoadResult(_googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)x).TimelineKey, createGroup: () => _timelineEntityFactory.Create<Group>(t), createActivity: () => _timelineEntityFactory.Create<Activity>(t), calendarIds: ((GoogleCalendarTimeline)x).CalendarsToShow, from: fromLocalTime, to: toLocalTime), new Folder[0], null)), null);
                    }
                    catch (Exception ex)
                    {
                        // A failure for one timeline is reported as a null result with its
                        // exception, and the loop goes on to the remaining timelines.
                        onLoadComplete(new[] { t }.ToDictionary(x => x, x => (DayViewLoadResult)null), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // If iterating the keys fails, every timeline is reported as null with the
                // exception, including any that were already reported.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(x => x, x => (DayViewLoadResult)null), ex);
            }
        });
    }
}

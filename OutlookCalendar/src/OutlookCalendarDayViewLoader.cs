/*
 * Loads Outlook calendar events for the day view in queued background work, so BeginLoad returns
 * without waiting. Each timeline is imported on its own and reported through onLoadComplete in a
 * one-entry dictionary. A failure on one timeline is logged and reported as a null result with its
 * exception, and the remaining timelines still load. The timestamp values in the input dictionary
 * are not read; only the keys and the time range matter.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GlobalAppSettings globalAppSettings;

    public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.globalAppSettings = globalAppSettings;
    }

    public void BeginLoad(Dictionary<Timeline, object?> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult?>, Exception?> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                        // The day-start shift comes from a fresh settings snapshot for each
                        // timeline. A non-Outlook timeline fails the cast and lands in the catch
                        // below.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories, () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline), () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), fromLocalTime, toLocalTime, globalAppSettings.GetSnapshot().GetDayStartShift()), [], null)), null);
                    }
                    catch (Exception e)
                    {
                        ApplicationLog.WriteError(e);
                        // If onLoadComplete threw on success, this sends a second, null result for
                        // the same timeline.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, _ => (DayViewLoadResult?)null), e);
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                // Reached only if the per-timeline handling itself throws, for example from the
                // callback. Every key is reported as null, including timelines already delivered.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, _ => (DayViewLoadResult?)null), e);
            }
        });
    }
}

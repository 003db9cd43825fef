/*
 * Turns Google Calendar events into host activities for a requested time window. GetEvents blocks
 * on GoogleCalendarService for the events of the given calendars, then makes one group per
 * returned calendar and one activity per event, using the factories supplied by the caller.
 * All-day events are kept only when they span the whole window, judged with the global day start
 * shift, and then fill that window. Timed events are clipped to the window.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            _googleCalendarService = googleCalendarService;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Returns a flat array over all calendars; Result waits for the asynchronous fetch to
        /// finish on the calling thread.
        /// </summary>
        public Activity[] GetEvents(string timelineKey, Func<Finkit.ManicTime.Plugins.Groups.Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
	        return _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result.SelectMany(group =>
	        {
		        // Settings are snapshotted once per calendar group, so every all-day event in that
		        // group is compared using the same shift.
		        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
		        var resultGroup = createGroup();
		        resultGroup.SourceId = group.Id;
		        resultGroup.DisplayName = group.Title;
		        resultGroup.Color = group.Color;
		        resultGroup.DisplayKey = resultGroup.DisplayName;

		        // Only all-day events are filtered here; timed events are assumed to overlap the
		        // window as returned by the service.
		        return group.CalendarEvents.Where(evt =>
		        {
			        if (evt.IsAllDay)
			        {
				        var startTime = evt.StartTime;
				        // Rejects an all-day event that starts after the shifted start date of
				        // from, e.g. an event starting on the 6th when from falls on the 5th.
				        var startsAfterFrom = startTime.DateTime.FromUnshiftedDateTime() > from.AsStartDate(dayStartShift);
				        if (startsAfterFrom)
					        return false;

				        var endTime = evt.EndTime;
				        // Rejects one that ends before the shifted start date of to; only events
				        // that cover both bounds pass.
				        var endsBeforeTo = endTime.DateTime.FromUnshiftedDateTime() < to.AsStartDate(dayStartShift);

				        return !endsBeforeTo;
			        }

			        return true;
		        }).Select(evt =>
		        {
			        var activity = createActivity();
			        // Prefixing the group id keeps activity ids distinct when the same event id
			        // comes from different calendars.
			        activity.SourceId = $"{resultGroup.GroupId}}}_{evt.Id}";
			        activity.DisplayName = evt.Summary + (!string.IsNullOrEmpty(evt.Location) ? $" ({evt.Location})" : "");

			        var description = evt.Description;

			        if (evt.IsAllDay)
			        {
				        // The end time seems to always be midnight of the defined end day. Thus the event seems to span two days for reporting.
				        // Let's normalize it so only a full day is reported.
				        activity.Group = resultGroup;
				        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
				        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
				        activity.IsActive = false;
				        activity.StartTime = from;
				        // The event's own times are not used here; the filter above already
				        // ensured it covers this window.
				        activity.EndTime = to;
			        }
			        else
			        {
				        activity.Group = resultGroup;
				        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
				        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
				        activity.IsActive = false;
						// Takes the later of the two starts, e.g. window 9:00–17:00 and event
						// 8:00–10:00 gives 9:00.
						activity.StartTime = from > evt.StartTime.DateTime ? from : evt.StartTime.DateTime;
						// Takes the earlier of the two ends, so the same example ends at 10:00 and
						// the activity stays inside the window.
						activity.EndTime = to < evt.EndTime.DateTime ? to : evt.EndTime.DateTime;
			        }

			        return activity;
		        });
	        }).ToArray();
        }
    }
}

/*
 * Turns calendar events into activities for a date range, choosing between two data paths from
 * what the timeline holds. If the timeline's properties hold both an encrypted password and a
 * username, the legacy path queries the Exchange web service and GetEventsLegacy puts every item
 * into one default group. Otherwise, if an access token is set, the selected calendars and the
 * mailbox time zone are fetched, and the private GetEvents makes either one group per calendar or
 * the default group. Both paths query one day beyond each end of the range and then filter.
 * All-day events fill the whole range as inactive activities, and timed events are kept only when
 * they fall within it.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi.Exchange365WS;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Office365Calendar.Models;
using Group = Finkit.ManicTime.Plugins.Groups.Group;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalenderService,
            Func<string, string> decryptPassword,
            TimeSpan dayStartShift)
        {
            // The legacy path needs both properties; with only the password present, control falls
            // through to the access-token check.
            if (timeline.Properties.TryGetValue(nameof(LegacyApi.ExchangeCalendarTimelineExtensions.PasswordEncrypted), out var passwordEncrypted))
            {
                if (timeline.Properties.TryGetValue(nameof(LegacyApi.ExchangeCalendarTimelineExtensions.Office365Username), out var oldUsername))
                {
                    // The one-day widening on each side is trimmed again by the per-item filters
                    // in GetEventsLegacy.
                    var calendarItems =
                        ExchangeCalendarService.GetCalendarItems((string)oldUsername, decryptPassword((string)passwordEncrypted), from.AddDays(-1), to.AddDays(1));
                    return GetEventsLegacy(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
                }
            }

            // With neither legacy credentials nor a token, no data path applies and the method
            // throws below.
            if (timeline.AccessToken != null)
            {
                // Blocks on the async results because this method is synchronous; a failure is
                // thrown as itself, not wrapped, so callers can catch the calendar exceptions.
                var calendarsWithItems = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync().GetAwaiter().GetResult();
                var timezoneInfo = office365CalenderService.GetTimezoneSetting(timeline).GetAwaiter().GetResult();
                // No selected calendars means the default calendar is in use, so its events go
                // into the default group instead of a named calendar group.
                return GetEvents(getNewActivity, getNewGroup, calendarsWithItems, from, to, dayStartShift, timezoneInfo, timeline.SelectedCalendars.IsNullOrEmpty());
            }

            throw new Exception("Unknown version of Exchange plugin");
        }

        private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] calendarsAndItems,
            DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timeZone, bool isDefaultCalendar)
        {
            var activities = new List<Activity>();
            // The mailbox time zone id must be known to this system; FindSystemTimeZoneById throws
            // otherwise, before any activity is built.
            var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);
            foreach (var calendarAndItems in calendarsAndItems)
            {
                // A fresh group object is made for each calendar; with the default calendar, every
                // one gets the same default name and source id.
                var group = isDefaultCalendar ? getNewGroup().GetDefault() : getNewGroup().GetCalendarGroup(calendarAndItems.CalendarData.Name, calendarAndItems.CalendarData.Color);
                foreach (var eventItem in calendarAndItems.Items)
                {
                    // The widened query can return all-day events for neighbouring days; only the
                    // one whose start equals the range start, after shifting by dayStartShift, is
                    // kept.
                    if (eventItem.IsAllDay && eventItem.Start.DateTime != from.GetShiftedTime(dayStartShift))
                    {
                        continue;
                    }

                    var times = CalendarItemService.GetTimes(eventItem, timeZoneInfo, from.GetShiftedTime(dayStartShift),
                        to.GetShiftedTime(dayStartShift));

                    // A null result from GetTimes drops a timed event; all-day events never use
                    // times, so they pass even when it is null.
                    if (!eventItem.IsAllDay && times == null)
                    {
                        continue;
                    }

                    var activity = getNewActivity();
                    activity.SourceId = eventItem.Id;

                    // For subject "Standup", location "Room 1" and categories Work and Team this
                    // gives "Standup @ Room 1 [Work, Team]".
                    activity.DisplayName = eventItem.Subject + (!string.IsNullOrEmpty(eventItem.Location?.DisplayName) ? " @ " + eventItem.Location.DisplayName : "") +
                                           (eventItem.Categories != null && eventItem.Categories.Count > 0 ? " [" + string.Join(", ", eventItem.Categories) + "]" : "");

                    var extra = eventItem.Subject;
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(extra);
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(extra);

                    // An all-day event spans the whole requested range and is marked inactive, not
                    // placed at the event's own times.
                    if (eventItem.IsAllDay)
                    {
                        activity.StartTime = from;
                        activity.IsActive = false;
                        activity.EndTime = to;
                    }
                    else
                    {
                        activity.StartTime = times.StartTime;
                        activity.EndTime = times.EndTime;
                    }

                    activity.Group = group;
                    activities.Add(activity);
                }
            }

            return activities.ToArray();
        }

        /// <summary>
        /// Sets the fixed default name, which also serves as display key and source id, and a dark
        /// blue colour, RGB 0, 0, 130.
        /// </summary>
        private static Group GetDefault(this Group group)
        {
            group.DisplayName = Constants.NameOfDefaultGroup;
            group.Color = ColorHelper.RgbValuesToColor(0, 0, 130);
            group.DisplayKey = group.DisplayName;
            group.SourceId = Constants.NameOfDefaultGroup;
            return group;
        }

        /// <summary>
        /// The calendar name is the source id, so two calendars with the same name map to the same
        /// group key. A missing or empty colour falls back to the default dark blue.
        /// </summary>
        private static Group GetCalendarGroup(this Group group, string name, string hexaColor)
        {
            group.DisplayName = name;
            group.DisplayKey = group.DisplayName;
            group.Color = !string.IsNullOrEmpty(hexaColor) ? hexaColor.ToRgb() : Office365DefaultCalendarColor.Get();
            group.SourceId = name;
            return group;
        }

        /// <summary>
        /// Uses a single group for all items, with the same name, key, source id and colour as
        /// GetDefault.
        /// </summary>
        private static Activity[] GetEventsLegacy(
            Func<Activity> getNewActivity,
            Func<Group> getNewGroup,
            CalendarItemType[] items,
            DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var group = getNewGroup();
            group.Color = ColorHelper.RgbValuesToColor(0, 0, 130);
            group.DisplayName = Constants.NameOfDefaultGroup;
            group.DisplayKey = group.DisplayName;
            group.SourceId = Constants.NameOfDefaultGroup;
            var activities = new List<Activity>();
            foreach (var item in items)
            {
                // The all-day check compares the shifted range start with the item start converted
                // to clock local time.
                if (item.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != item.Start.ToClockLocalTime())
                {
                    continue;
                }

                // The query window is wider than the range, so timed items wholly outside it are
                // left out, as the newer path does.
                if (!item.IsAllDayEvent && (item.Start.ToClockLocalTime() >= to || item.End.ToClockLocalTime() <= from))
                {
                    continue;
                }

                var activity = getNewActivity();

                activity.SourceId = item.ItemId.Id;
                // The location is bracketed here, unlike the " @ " form of the newer path, so
                // "Standup", "Room 1", Work gives "Standup [Room 1] [Work]".
                activity.DisplayName = item.Subject +
                                       (string.IsNullOrEmpty(item.Location) ? "" : " [" + item.Location + "]") +
                                       (item.Categories == null || item.Categories.Length == 0
                                           ? ""
                                           : " [" + string.Join(", ", item.Categories) + "]");
                var extra = item.Subject;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(extra);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(extra);
                if (item.IsAllDayEvent)
                {
                    // As in the newer path, an all-day item covers the full range and is inactive.
                    activity.StartTime = from;
                    activity.IsActive = false;
                    activity.EndTime = to;
                }
                else
                {
                    // Timed items are clipped to the range: with a range of 09:00 to 17:00, an
                    // item from 08:00 to 10:00 becomes 09:00 to 10:00.
                    activity.StartTime = from > item.Start.ToClockLocalTime() ? from : item.Start.ToClockLocalTime();
                    activity.EndTime = to < item.End.ToClockLocalTime() ? to : item.End.ToClockLocalTime();
                }

                activity.Group = group;
                activities.Add(activity);
            }

            return activities.ToArray();
        }
    }
}

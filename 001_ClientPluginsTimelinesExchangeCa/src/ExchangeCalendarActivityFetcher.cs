using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Supplies calendar meetings as timeline activities for a date range; the result is lazy, so
/// nothing is fetched until it is enumerated.
/// </summary>
public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly Office365Credentials credentials;
    private readonly Office365CalendarService office365CalenderService;
    private readonly IPE pe;
    private readonly GlobalAppSettings globalAppSettings;

    public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.credentials = credentials;
        this.office365CalenderService = office365CalenderService;

        this.pe = iIpe;
        this.globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        Func<Group> createGroup = () => timelineEntityFactory.Create<Group>(timeline);
        Func<Activity> createActivity = () => timelineEntityFactory.Create<Activity>(timeline);
        DayStartShift dayStartShift = timeline.DayStartShift;
        // The mapper places items using the local time zone and the timeline's day start shift, so
        // both must match what the day view uses.
        var calendarMapper = new Office365CalendarMapper(TimeZoneInfo.Local, dayStartShift, createGroup, createActivity);

        // startDate and endDate are yyyyMMdd integers split by arithmetic: year is value / 10000,
        // month is value / 100 % 100, day is value % 100. The extra day makes the whole end date
        // part of the range.
        var items = office365CalenderService.GetCalendarItems(new DateTime(startDate / 10000, startDate / 100 % 100, startDate % 100, 0, 0, 0, DateTimeKind.Local),
            new DateTime(endDate / 10000, endDate / 100 % 100, endDate % 100, 0, 0, 0, DateTimeKind.Local).AddDays(1));
        
        // Activities come back ordered by end time.
        var iCals = calendarMapper.Map(items.ToArray())
            .OrderBy(a => a.EndTime);
        foreach (var activity in iCals)
        {
            yield return activity;
        }
    }
}

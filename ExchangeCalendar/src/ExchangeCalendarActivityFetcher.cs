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

    public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE pe, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.credentials = credentials;
        this.office365CalenderService = office365CalenderService;

        this.pe = pe;
        this.globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        Func<Group> createGroup = () => timelineEntityFactory.Create<Group>(timeline);
        Func<Activity> createActivity = () => timelineEntityFactory.Create<Activity>(timeline);
        // The importer uses the timeline's day start shift, as the day view does.
        DayStartShift dayStartShift = timeline.DayStartShift;
        var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
        // The shared credentials start from the token the timeline stored.
        if (exchangeTimeline.AccessToken != null)
            credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

        // startDate and endDate are yyyyMMdd integers split by arithmetic: year is value / 10000,
        // month is value / 100 % 100, day is value % 100. Each day up to the whole end date is
        // imported on its own, as the importer keeps an all-day event only on the day it starts.
        var items = new List<Activity>();
        for (var day = new DateTime(startDate / 10000, startDate / 100 % 100, startDate % 100, 0, 0, 0, DateTimeKind.Local);
             day <= new DateTime(endDate / 10000, endDate / 100 % 100, endDate % 100, 0, 0, 0, DateTimeKind.Local);
             day = day.AddDays(1))
            items.AddRange(ExchangeCalendarImporter.GetEvents(exchangeTimeline, createGroup, createActivity, day, day.AddDays(1), office365CalenderService, pe.Decrypt, dayStartShift));

        // Activities come back ordered by end time.
        foreach (var activity in items.OrderBy(a => a.EndTime))
        {
            yield return activity;
        }
    }
}

/*
 * Runs the exchange calendar timeline plugin against a local CalendarService seeded with two
 * calendars, and checks what the day view loader and the activity fetcher produce. InitializeAsync
 * starts the server and points both the REST and the EWS address settings at it, so every timeline
 * built by Office365 or Legacy talks to it. DisposeAsync clears those process-wide settings again.
 * Timelines are written as JSON files under the test directory and loaded through the host, and
 * Line reduces results to text lines that can be sorted.
 */
using CalendarServer;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Office365Calendar;
using Xunit;

namespace Tests;

public class ExchangeCalendarTests : IAsyncLifetime
{
    /// <summary>
    /// Fixed test day. The events below are placed in hours from its midnight, so negative offsets
    /// land on the day before.
    /// </summary>
    private static readonly DateTime Day = new(2026, 12, 14);
    private readonly TestHost test = new();
    /// <summary>
    /// The server is given this same instance. Timelines that present token-1 or the password
    /// "secret" are expected to load, while tests using token-2 or "wrong" expect a refusal.
    /// </summary>
    private readonly CalendarData data = new()
    {
        AccessToken = "token-1",
        UserName = "me@example.org",
        Password = "secret",
        Calendars =
        [
            new CalendarEntry
            {
                // Work is the default calendar, and a timeline with no selected calendars loads
                // it. Its events are a timed event with a location and a category, one crossing
                // midnight into the test day, one lying wholly on the day before, and two all-day
                // events.
                Id = "work", Name = "Work", Color = "#4986e7", IsDefault = true,
                Events =
                [
                    new EventEntry { Id = "standup", Subject = "Standup", Location = "Room 1", Categories = ["Team"], Start = Day.AddHours(9), End = Day.AddHours(9.25) },
                    new EventEntry { Id = "night", Subject = "Night shift", Start = Day.AddHours(-2), End = Day.AddHours(2) },
                    new EventEntry { Id = "review", Subject = "Review", Start = Day.AddHours(-14), End = Day.AddHours(-13) },
                    new EventEntry { Id = "holiday", Subject = "Holiday", IsAllDay = true, Start = Day, End = Day.AddDays(1) },
                    new EventEntry { Id = "trip", Subject = "Trip", IsAllDay = true, Start = Day.AddDays(-1), End = Day.AddDays(1) },
                ],
            },
            new CalendarEntry { Id = "home", Name = "Home", Events = [new EventEntry { Id = "dentist", Subject = "Dentist", Start = Day.AddHours(15), End = Day.AddHours(16) }] },
        ],
    };
    private CalendarService server;

    public async Task InitializeAsync()
    {
        // Port 0 leaves the choice of port to the system, so the real address is read back from
        // server.Address below.
        server = await CalendarService.StartAsync(data, "https://127.0.0.1:0");
        Environment.SetEnvironmentVariable(DataAccessApi.BaseAddressSetting, server.Address + "/v1.0/");
        Environment.SetEnvironmentVariable(ExchangeCalendarService.AddressSetting, server.Address + "/EWS/Exchange.asmx");
    }

    /// <summary>
    /// Builds a REST timeline from the token, an expiry one hour after now, an empty token cache
    /// and the selected ids quoted into a JSON array. For example, ("token-1", "work", "home")
    /// gives ["work", "home"], and no ids give an empty array.
    /// </summary>
    private Timeline Office365(string token, params string[] calendars) => Timeline(
        $$"""{"AccessToken": "{{token}}", "ValidUntilUtc": "{{DateTime.UtcNow.AddHours(1):O}}", "SerializedTokenCache": [], "SelectedCalendars": [{{string.Join(", ", calendars.Select(c => $"\"{c}\""))}}]}""");

    /// <summary>
    /// PasswordEncrypted holds the UTF-8 bytes of the password in Base64, so Legacy("secret")
    /// matches the server's password.
    /// </summary>
    private Timeline Legacy(string password) =>
        Timeline($$"""{"Office365Username": "me@example.org", "PasswordEncrypted": "{{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password))}}"}""");

    private Timeline Timeline(string properties)
    {
        // A fresh Guid file name keeps the several timelines of one test from overwriting each
        // other.
        var path = Path.Combine(test.Dir, Guid.NewGuid() + ".json");
        File.WriteAllText(path, $$"""{"type": "{{ExchangeCalendarLoaderPluginConstants.TimelineTypeName}}", "properties": {{properties}}}""");
        return test.Host.LoadTimeline(path);
    }

    private string[] Day14(Timeline timeline)
    {
        // Asserts that no error is reported even when the result is null, which the refusal tests
        // rely on. The null-conditional then hands those tests null instead of throwing.
        var (result, error) = test.Host.LoadDay(timeline, Day);
        Assert.Null(error);
        return result?.Activities.Select(Line).Order().ToArray();
    }

    /// <summary>
    /// Formats start day and time, end day and time, group and name, adding " (inactive)" when not
    /// active, e.g. "14 00:00-15 00:00 Work Holiday (inactive)".
    /// </summary>
    private static string Line(Activity a) => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.Group.DisplayName} {a.DisplayName}{(a.IsActive ? "" : " (inactive)")}";

    [Fact]
    public void PluginRegistersItsTimelineWithTheHost() =>
        test.AssertCalendarRegistered<ExchangeCalendarTimeline, ExchangeCalendarDayViewLoader, ExchangeCalendarActivityFetcher, AddExchangeCalendarSourceTimelineViewModel>(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName);

    [Fact]
    public void DayViewShowsTheSelectedCalendarsEventsOfThatDayClipped()
    {
        // Night shift runs from 22:00 the day before to 02:00 and is clipped to 00:00-02:00.
        // Review and Trip, which start the day before, are absent, and Standup's name gains " @
        // Room 1 [Team]".
        Assert.Equal(["14 00:00-14 02:00 Work Night shift", "14 00:00-15 00:00 Work Holiday (inactive)", "14 09:00-14 09:15 Work Standup @ Room 1 [Team]", "14 15:00-14 16:00 Home Dentist"],
            Day14(Office365("token-1", "work", "home")));
    }

    [Fact]
    public void EachTimelineOfALoadIsReportedOnceWithItsOwnCalendars()
    {
        var (work, home) = (Office365("token-1", "work"), Office365("token-1", "home"));

        Assert.Equal([(work, "Work"), (home, "Home")],
            test.LoadDayReports(Day, work, home).Select(r => (r.Timeline, r.Result.Activities.Select(a => a.Group.DisplayName).Distinct().Single())));

        // A timeline that fails later in the request leaves the ones already reported alone.
        var refused = Office365("token-2", "home");
        // token-2 is refused, yet work, reported before it in the same load, keeps its result.
        Assert.Equal([(work, true), (refused, false)], test.LoadDayReports(Day, work, refused).Select(r => (r.Timeline, r.Result != null)));
    }

    [Fact]
    public void WithoutSelectionOnlyTheDefaultCalendarLoadsIntoTheDefaultGroup()
    {
        // With no calendars selected, the three work events of the day arrive under a group named
        // Calendar instead of Work.
        var lines = Day14(Office365("token-1"));

        Assert.Equal(3, lines.Length);
        Assert.All(lines, line => Assert.Contains(" Calendar ", line));
    }

    [Fact]
    public void FetchTakesTheRangeDayByDay()
    {
        // Fetch output is not sorted here, so the expected list pins the fetcher's own order. The
        // earlier day comes first, and Night shift appears once per day, clipped to each.
        var lines = test.Host.Fetch(Office365("token-1", "work"), 20261213, 20261214).Select(Line).ToArray();

        Assert.Equal(["13 10:00-13 11:00 Work Review", "13 22:00-14 00:00 Work Night shift", "13 00:00-14 00:00 Work Trip (inactive)", "14 00:00-14 02:00 Work Night shift",
            "14 09:00-14 09:15 Work Standup @ Room 1 [Team]", "14 00:00-15 00:00 Work Holiday (inactive)"], lines);
    }

    [Fact]
    public void LegacyAccountReadsTheCalendarThroughExchangeWebServices()
    {
        // Through the EWS path the group is named Calendar and the location is written in brackets
        // rather than after @.
        Assert.Equal(["14 00:00-14 02:00 Calendar Night shift", "14 00:00-15 00:00 Calendar Holiday (inactive)", "14 09:00-14 09:15 Calendar Standup [Room 1] [Team]"],
            Day14(Legacy("secret")));
        // ToArray enumerates inside the lambda, so a failure raised while iterating is caught as
        // well. A wrong password must make the fetch throw rather than return nothing.
        Assert.ThrowsAny<Exception>(() => test.Host.Fetch(Legacy("wrong"), 20261214, 20261214).ToArray());
    }

    [Fact]
    public void RefusedAndNotLicensedRequestsReachTheLoaderAsNullResults()
    {
        // A refusal and the NotLicensed flag both give a null result with no error, as Day14
        // checks.
        Assert.Null(Day14(Office365("token-2", "work")));
        // data is the instance the server was started with, so this changes the running server's
        // data.
        data.NotLicensed = true;
        Assert.Null(Day14(Office365("token-1", "work")));
    }

    public async Task DisposeAsync()
    {
        // These are process-wide environment variables, so they are cleared before the server is
        // stopped.
        Environment.SetEnvironmentVariable(DataAccessApi.BaseAddressSetting, null);
        Environment.SetEnvironmentVariable(ExchangeCalendarService.AddressSetting, null);
        test.Dispose();
        await server.DisposeAsync();
    }
}

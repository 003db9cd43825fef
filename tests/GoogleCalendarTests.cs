/*
 * Checks the Google calendar timeline plugin against a local CalendarService holding a work and a
 * home calendar. InitializeAsync starts the server, points the base address setting at it and
 * writes two stored token responses into the plugin's token folder under the test directory:
 * "good" holds token-1 and "refused" holds token-2. Timeline writes a timeline file whose key
 * selects which token file is used, and Line turns activities into comparable text. The tests
 * cover the day view, day-by-day fetching, the day start shift, per-timeline failures and the
 * editing wizard.
 */
using CalendarServer;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

namespace Tests;

public class GoogleCalendarTests : IAsyncLifetime
{
    /// <summary>
    /// Test day. Timed places events in hours from its midnight, so -2 to 2 crosses into it from
    /// the day before.
    /// </summary>
    private static readonly DateTime Day = new(2026, 12, 1);
    private readonly TestHost test = new();
    private CalendarService server;

    /// <summary>
    /// The subject doubles as the id, so every timed event needs a distinct subject.
    /// </summary>
    private static EventEntry Timed(string subject, double fromHours, double toHours) => new()
    {
        Id = subject, Subject = subject, Start = Day.AddHours(fromHours), End = Day.AddHours(toHours),
    };

    public async Task InitializeAsync()
    {
        server = await CalendarService.StartAsync(new CalendarData
        {
            AccessToken = "token-1",
            Calendars =
            [
                new CalendarEntry
                {
                    // Besides the timed events, Holiday covers the test day and Tomorrow covers
                    // the following day, which the day start shift test uses.
                    Id = "work", Name = "Work", Color = "#4986e7",
                    Events =
                    [
                        Timed("Standup", 9, 9.25), Timed("Night shift", -2, 2), Timed("Review", -14, -13),
                        new EventEntry { Id = "holiday", Subject = "Holiday", IsAllDay = true, Start = Day, End = Day.AddDays(1) },
                        new EventEntry { Id = "tomorrow", Subject = "Tomorrow", IsAllDay = true, Start = Day.AddDays(1), End = Day.AddDays(2) },
                    ],
                },
                new CalendarEntry { Id = "home", Name = "Home", Color = "#ff0000", Events = [Timed("Dentist", 15, 16)] },
            ],
        });
        Environment.SetEnvironmentVariable(GoogleCalendarService.BaseAddressSetting, server.Address + "/calendar/v3/");
        // Each file name ends in a timeline key, so Timeline("good", ...) and Timeline("refused",
        // ...) pick up different tokens. IssuedUtc set to now with expires_in 3600 gives each
        // token an hour.
        foreach (var (key, token) in new[] { ("good", "token-1"), ("refused", "token-2") })
        {
            var tokens = Path.Combine(test.Dir, "Plugins", "GoogleCalendar", "Content", "Tokens");
            Directory.CreateDirectory(tokens);
            File.WriteAllText(Path.Combine(tokens, $"Google.Apis.Auth.OAuth2.Responses.TokenResponse-{key}"),
                $$"""{"access_token": "{{token}}", "token_type": "Bearer", "expires_in": 3600, "IssuedUtc": "{{DateTime.UtcNow:O}}"}""");
        }
    }

    private Timeline Timeline(string key, params string[] calendars)
    {
        var path = Path.Combine(test.Dir, key + ".json");
        // The triple-dollar raw string keeps the JSON braces literal. Joining the ids with "\",
        // \"" inside the outer quotes gives e.g. ["work", "home"].
        File.WriteAllText(path, $$$"""{"type": "{{{GoogleCalendarPlugin.TimelineTypeName}}}", "key": "{{{key}}}", "properties": {"CalendarsToShow": ["{{{string.Join("\", \"", calendars)}}}"]}}""");
        return test.Host.LoadTimeline(path);
    }

    private static string Line(Activity a) => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.Group.DisplayName} {a.DisplayName}";

    [Fact]
    public void PluginRegistersItsTimelineWithTheHost() =>
        test.AssertCalendarRegistered<GoogleCalendarTimeline, GoogleCalendarDayViewLoader, GoogleCalendarActivityFetcher, AddGoogleCalendarTimelineViewModel>(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.SourceTypeName);

    [Fact]
    public void DayViewShowsTheChosenCalendarsEventsClipped()
    {
        var (result, error) = test.Host.LoadDay(Timeline("good", "work"), Day);

        Assert.Null(error);
        // Night shift is clipped to 00:00-02:00 and Holiday fills the whole day. Review, on the
        // day before, and Tomorrow, on the next day, are left out.
        Assert.Equal(["01 00:00-01 02:00 Work Night shift", "01 00:00-02 00:00 Work Holiday", "01 09:00-01 09:15 Work Standup"],
            result.Activities.Select(Line).Order());
        var group = result.Activities[0].Group;
        // The calendar's #4986e7 comes back as an ARGB int with full alpha. unchecked is needed
        // because 0xFF4986E7 does not fit in a signed int.
        Assert.Equal(("work", unchecked((int)0xFF4986E7)), (group.SourceId, group.Color));
    }

    [Fact]
    public void FetchGoesDayByDayNewestFirst()
    {
        // Asks for the day before and the test day.
        var activities = test.Host.Fetch(Timeline("good", "work", "home"), 20261130, 20261201).Select(Line).ToArray();

        // The newer day comes first. The day before holds only Review and the part of Night shift
        // before midnight.
        Assert.Equal(["01 00:00-02 00:00 Work Holiday", "01 15:00-01 16:00 Home Dentist", "01 09:00-01 09:15 Work Standup", "01 00:00-01 02:00 Work Night shift",
            "30 22:00-01 00:00 Work Night shift", "30 10:00-30 11:00 Work Review"], activities);
    }

    [Fact]
    public void AllDayEventThatDoesNotCoverTheShiftedDayIsLeftOut()
    {
        // With a six-hour shift the day runs from 06:00 to 06:00 the next morning. Tomorrow's
        // all-day span does not cover that, so it must be dropped, while Standup at 09:00 stays.
        test.Host.Settings.Set("DayStartShift", TimeSpan.FromHours(6));

        var (result, _) = test.Host.LoadDay(Timeline("good", "work"), Day);

        Assert.DoesNotContain(result.Activities, a => a.DisplayName == "Tomorrow");
        Assert.Contains(result.Activities, a => a.DisplayName == "Standup");
    }

    [Fact]
    public void FailingTimelineReportsItsErrorAndTheOtherStillLoads()
    {
        var (good, refused) = (Timeline("good", "work"), Timeline("refused", "work"));

        // refused is passed first, to show that a failure early in the load does not stop good.
        var reports = test.LoadDayReports(Day, refused, good);

        Assert.Contains(reports, r => r.Timeline == refused && r.Result == null && r.Error != null);
        Assert.Contains(reports, r => r.Timeline == good && r.Result.Activities.Length == 3);
    }

    [Fact]
    public async Task EditingWizardReportsACalendarListThatFails()
    {
        // The wizard comes from the same factory registry the host uses for this source type.
        var wizard = (AddGoogleCalendarTimelineViewModel)test.Host.Registry.AddTimelineViewModelFactories[GoogleCalendarPlugin.SourceTypeName]();
        wizard.State = new TimelineEditorWizardState { EditedTimeline = Timeline("refused", "work") };

        wizard.OnViewLoaded(false);
        // Polls every 100 ms for at most 300 rounds, about 30 seconds, until AuthorizeCommand can
        // no longer execute, giving the failing calendar list time to come back.
        for (var i = 0; wizard.AuthorizeCommand.CanExecute && i < 300; i++)
            await Task.Delay(100);

        Assert.False(wizard.AuthorizeCommand.CanExecute);
        Assert.NotNull(wizard.Error);
    }

    public async Task DisposeAsync()
    {
        // Clears the process-wide address setting before the server is stopped.
        Environment.SetEnvironmentVariable(GoogleCalendarService.BaseAddressSetting, null);
        test.Dispose();
        await server.DisposeAsync();
    }
}

/*
 * Checks the Outlook calendar plugin without a running Outlook. It covers registration, how the
 * loader and the fetcher behave when the calendar cannot be read, and how OutlookGroups picks
 * groups and maps colour indexes.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

namespace Tests;

public class OutlookCalendarTests : IDisposable
{
    private readonly TestHost test = new();

    [Fact]
    public void PluginRegistersItsTimelineWithTheHost() =>
        test.AssertCalendarRegistered<OutlookCalendarTimeline, OutlookCalendarDayViewLoader, OutlookCalendarActivityFetcher, AddOutlookCalendarSourceTimelineViewModel>(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName);

    [Fact]
    public void WithoutOutlookTheLoaderReportsTheFailureAndTheFetcherLetsItThrough()
    {
        var path = Path.Combine(test.Dir, "outlook.json");
        // A timeline with a single calendar named Calendar, which cannot be read in this
        // environment.
        File.WriteAllText(path, $$$"""{"type": "{{{OutlookCalendarPlugin.TimelineTypeName}}}", "properties": {"OutlookCalendars": [{"Name": "Calendar"}]}}""");
        var timeline = test.Host.LoadTimeline(path);

        var (result, error) = test.Host.LoadDay(timeline, new DateTime(2026, 12, 14));

        // The day view loader turns the failure into a null result plus an error, while Fetch lets
        // the exception escape. ToArray forces enumeration inside the lambda.
        Assert.Null(result);
        Assert.NotNull(error);
        Assert.ThrowsAny<Exception>(() => test.Host.Fetch(timeline, 20261213, 20261214).ToArray());
    }

    [Fact]
    public void GroupsFollowTheFirstCategoryElseTheCalendarsDefault()
    {
        var groups = new OutlookGroups();
        // Before any default group is set, GetGroup throws for a name with no match.
        Assert.ThrowsAny<Exception>(() => groups.GetGroup("Work"));
        var work = new Group { DisplayName = "Work" };
        var first = new Group { DisplayName = "First calendar" };
        var second = new Group { DisplayName = "Second calendar" };
        groups.Add(work);
        groups.SetDefaultGroup(first);
        // A second default replaces the first, which is removed from the collection.
        groups.SetDefaultGroup(second);

        Assert.DoesNotContain(first, groups);
        // Only the first comma-separated category is matched. "Work, Travel" finds work, while
        // "Travel, Work" and the empty string fall back to the current default.
        Assert.Same(work, groups.GetGroup("Work, Travel"));
        Assert.Same(second, groups.GetGroup("Travel, Work"));
        Assert.Same(second, groups.GetGroup(""));
        // Valid indexes run from 0 to 25. The two ends map to different colours, and anything
        // outside that range throws.
        Assert.NotEqual(OutlookGroups.MapOutlookColorToColor(0), OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }

    public void Dispose() => test.Dispose();
}

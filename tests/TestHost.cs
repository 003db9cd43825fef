using Example;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>A temporary host data folder and the plug-ins loaded over it, as the example loads them.</summary>
public sealed class TestHost : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("host-test").FullName;
    private PluginHost host;

    public PluginHost Host => host ??= new PluginHost(new HostOptions { DataDir = Dir });

    public DocumentInfo Document(string process, int? major, string title, int processId = 1, nint handle = 1) =>
        Host.GetDocument(new ApplicationInfo
        {
            ProcessName = process, ProductMajorPart = major, WindowTitle = title, ProcessId = processId, WindowHandle = handle,
        });

    /// <summary>Checks that a calendar plug-in registered its timeline type and everything that goes with it.</summary>
    public void AssertCalendarRegistered<TTimeline, TLoader, TFetcher, TWizard>(string timelineTypeName, string sourceTypeName)
        where TTimeline : Timeline
    {
        var registry = Host.Registry;
        Assert.Contains(registry.TimelineTypes, t => t.Name == timelineTypeName);
        Assert.Contains(registry.SourceTypes, t => t.Name == sourceTypeName);
        Assert.IsType<SingleGroupActivity>(registry.Create<Activity>(Assert.IsType<TTimeline>(registry.Create(timelineTypeName, sourceTypeName))));
        Assert.IsType<TLoader>(registry.DayViewLoaders[timelineTypeName]);
        Assert.IsType<TFetcher>(registry.ActivityFetchers[timelineTypeName]);
        Assert.IsType<TWizard>(registry.AddTimelineViewModelFactories[sourceTypeName]());
    }

    /// <summary>Loads one day of several timelines of one type in a single request and gathers every report, one expected per timeline.</summary>
    public List<(Timeline Timeline, DayViewLoadResult Result, Exception Error)> LoadDayReports(DateTime day, params Timeline[] timelines)
    {
        var reports = new List<(Timeline, DayViewLoadResult, Exception)>();
        var done = new CountdownEvent(timelines.Length);

        Host.Registry.DayViewLoaders[timelines[0].TimelineType.Name].BeginLoad(timelines.ToDictionary(t => t, _ => (object)null), day, day.AddDays(1),
            (results, error) =>
            {
                lock (reports) reports.AddRange(results.Select(r => (r.Key, r.Value, error)));
                done.Signal();
            });

        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        return reports;
    }

    public void Dispose()
    {
        host?.Dispose();
        Directory.Delete(Dir, true);
    }
}

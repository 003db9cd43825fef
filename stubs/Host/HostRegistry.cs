// Stand-in for the host's registries: keeps what the plug-ins register and hands it back, and
// creates timelines and their entities through the registered factories.
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client;

public class HostRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
{
    private readonly Dictionary<string, Func<Timeline>> timelineFactories = [];
    private readonly Dictionary<string, Func<Activity>> entityFactories = [];

    public List<TimelineType> TimelineTypes { get; } = [];
    public List<SourceType> SourceTypes { get; } = [];
    public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = [];
    public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = [];
    public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = [];

    public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline =>
        timelineFactories[timelineTypeName] = createTimeline;

    public void RegisterTimeline(TimelineType timelineType) => TimelineTypes.Add(timelineType);

    public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) where T : Activity =>
        entityFactories[timelineTypeName] = createEntity;

    public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;

    public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher) => ActivityFetchers[timelineTypeName] = fetcher;

    public void RegisterSourceType(SourceType sourceType) => SourceTypes.Add(sourceType);

    public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> createViewModel) =>
        AddTimelineViewModelFactories[sourceTypeName] = createViewModel;

    public Timeline Create(string timelineTypeName, string sourceTypeName)
    {
        if (!timelineFactories.TryGetValue(timelineTypeName, out var createTimeline))
            throw new KeyNotFoundException($"No timeline type {timelineTypeName} is registered.");
        var timeline = createTimeline();
        timeline.SourceTypeName = sourceTypeName;
        return timeline;
    }

    /// <summary>Activities come from the entity factory of the timeline's type; groups are plain groups.</summary>
    public T Create<T>(Timeline timeline) where T : class
    {
        if (typeof(T) == typeof(Group))
            return (T)(object)new Group();
        if (typeof(T) == typeof(Activity) && entityFactories.TryGetValue(timeline.TimelineType.Name, out var createEntity))
            return (T)(object)createEntity();
        throw new InvalidOperationException($"No {typeof(T).Name} factory for timeline type {timeline.TimelineType.Name}.");
    }
}

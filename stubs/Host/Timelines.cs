// Stand-in for the host's timeline API: timelines and their types, sources, groups, activities,
// the registries that plug-ins fill, and the day-view loader and activity fetcher contracts.
using System.Collections.Concurrent;
using System.Text.Json;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> getName;

        public TimelineType(PluginSpec spec, string name, Func<string> getName)
        {
            Spec = spec;
            Name = name;
            this.getName = getName;
        }

        public TimelineType(string name, Func<string> getName, Func<string> getDescription) : this(null, name, getName)
        {
            GetDescription = getDescription;
        }

        public PluginSpec Spec { get; }
        public string Name { get; }
        public Func<string> GetDescription { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }

        public string GetDefaultDisplayName() => getName();
    }

    /// <summary>A timeline; everything it stores lives in its Properties bag.</summary>
    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public ConcurrentDictionary<string, object> Properties { get; } = new();
        public string DisplayName { get => displayName ?? getDefaultDisplayName(this); set => displayName = value; }
        public TimeSpan UpdateInterval { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
        public long Timestamp { get; set; }
        public DayStartShift DayStartShift { get; set; }

        /// <summary>The stored value as T; values restored from a file are JSON and are read as T.</summary>
        protected T GetPropertyValueOrDefault<T>(string name) => Properties.TryGetValue(name, out var value) switch
        {
            false => default,
            _ when value is JsonElement json => (T)(Properties[name] = json.Deserialize<T>()),
            _ => StoredValue.ConvertTo<T>(value),
        };
    }

    public class SourceType
    {
        public SourceType(string name, Func<string> getTitle, bool isEnabled = true)
        {
            Name = name;
            GetTitle = getTitle;
            IsEnabled = isEnabled;
        }

        public string Name { get; }
        public Func<string> GetTitle { get; }
        public bool IsEnabled { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    /// <summary>A source of a timeline type: its source type and how its entities are created.</summary>
    public class Source<T>(TimelineType timelineType, SourceType sourceType, Func<T> createEntity)
    {
        public TimelineType TimelineType { get; } = timelineType;
        public SourceType SourceType { get; } = sourceType;
        public Func<T> CreateEntity { get; } = createEntity;
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline;
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) where T : Activity;
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string GroupId { get; set; } = Guid.NewGuid().ToString();
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    using Finkit.ManicTime.Plugins.Groups;

    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public Group Group { get; set; }
    }

    /// <summary>An activity that belongs to exactly one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
        public string DisplayName { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins
{
    /// <summary>Creates a timeline's groups and activities.</summary>
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include,
        Exclude,
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        /// <summary>The timeline's activities from startDate to endDate, both yyyyMMdd.</summary>
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }

    public interface ISourceTypeRegistry
    {
        void RegisterDayViewLoader(string timelineTypeName, Finkit.ManicTime.Client.Views.DayView.IDayViewLoader loader);
        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher);
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> createViewModel);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
    {
        public Activity[] Activities { get; } = activities;
        public Folder[] Folders { get; } = folders;
        public object Timestamp { get; } = timestamp;
    }

    public interface IDayViewLoader
    {
        /// <summary>Loads the timelines' activities in the background and reports them through onLoadComplete.</summary>
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceTypeName);
    }
}

/*
 * Hosts the listed plug-in assemblies outside the application, so their services, timelines and
 * document retrievers can be driven from code. The constructor registers the host's own services,
 * lets each part's IServiceConfigurator add more, and builds one ServiceProvider; only after that
 * does it create every [Plugin] class, whose constructor arguments come from that provider. One
 * HostRegistry is shared by all of them, and LoadDay and Fetch look up its day view loaders and
 * activity fetchers by timeline type name. LoadTimeline rebuilds a timeline from a JSON file, and
 * Dispose ends the plug-ins before the provider.
 */
using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Example;

/// <summary>Where the host keeps its data and the plug-ins' folders.</summary>
public class HostOptions
{
    /// <summary>
    /// Defaults to an ExampleHost folder under the local application data folder; the constructor
    /// copies it into Settings as the data directory.
    /// </summary>
    public string DataDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExampleHost");
    /// <summary>
    /// If left null, the plug-in folders sit in a Plugins folder inside DataDir.
    /// </summary>
    public string PluginDir { get; set; }
    /// <summary>
    /// Handed to GlobalAppSettings in the constructor; Program fills it from --setting arguments.
    /// </summary>
    public Dictionary<string, object> Settings { get; } = [];
}

/// <summary>
/// Loads the plug-ins as the host does: each part's service configurators fill one service
/// collection beside the host's own services, then every [Plugin] class is created from it.
/// </summary>
public class PluginHost : IDisposable
{
    /// <summary>
    /// Each assembly here is one part, found through one of its types; only these parts are scanned
    /// for configurators and plug-ins.
    /// </summary>
    public static readonly Assembly[] Parts =
    [
        typeof(ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPlugin).Assembly,
        typeof(ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarPlugin).Assembly,
        typeof(ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarPlugin).Assembly,
        typeof(Plugins.BluebeamRevu.BluebeamRevuPluginServiceConfigurator).Assembly,
        typeof(Plugins.CustomTitle.CustomTitlePluginServiceConfigurator).Assembly,
        typeof(Plugins.EdgeChromium.EdgeChromiumPluginServiceConfigurator).Assembly,
        typeof(Plugins.AutoDeskInventor.AutoDeskInventorPluginServiceConfigurator).Assembly,
        typeof(ManicTime.Client.Plugins.WindowsMediaPlayer.WindowsMediaPlayerPluginServiceConfigurator).Assembly,
    ];

    public ServiceProvider Services { get; }
    public HostRegistry Registry { get; } = new();
    public GlobalAppSettings Settings { get; }
    public List<object> Plugins { get; } = [];

    public PluginHost(HostOptions options)
    {
        var services = new ServiceCollection();
        // All log levels go to standard error, which keeps standard output for the results Program
        // prints.
        services.AddLogging(builder => builder.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace));
        // Set before GlobalAppSettings is made, and it overwrites any value given for the same key
        // through --setting.
        options.Settings[AppSettingsExtensions.DataDirSetting] = options.DataDir;
        Settings = new GlobalAppSettings(options.Settings);
        // The one Registry is registered under its own type and four interfaces, so every consumer
        // sees the registry that LoadDay and Fetch read.
        services.AddSingleton(Settings)
            .AddSingleton(Registry)
            .AddSingleton<ITimelineTypeRegistry>(Registry)
            .AddSingleton<ISourceTypeRegistry>(Registry)
            .AddSingleton<ITimelineFactory>(Registry)
            .AddSingleton<ITimelineEntityFactory>(Registry)
            .AddSingleton<ITranslator>(new KeyTranslator())
            .AddSingleton<IPE>(new PasswordProtection())
            .AddSingleton<TimelinesMessageClient>();

        // One context per part, shared by that part's configurators and plug-ins so that both see
        // the same folders.
        var contexts = Parts.ToDictionary(part => part, part => CreateContext(part, options));
        foreach (var (part, context) in contexts)
        {
            // The abstract check also drops interfaces; all configurators add to the same
            // collection, so when several implementations of one service are resolved, earlier
            // parts' registrations come first.
            foreach (var type in LoadableTypes(part).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                // A constructor taking PluginContext is used if there is one; otherwise the
                // parameterless one is used, and a type with neither makes Activator throw
                // MissingMethodException.
                var configurator = (IServiceConfigurator)(type.GetConstructor([typeof(PluginContext)]) is { } withContext
                    ? withContext.Invoke([context])
                    : Activator.CreateInstance(type));
                configurator.ConfigureServices(services);
            }
        }

        // Built only after every configurator has run, since nothing can be registered afterwards;
        // this is why the plug-ins are created in a second pass.
        Services = services.BuildServiceProvider();
        foreach (var (part, context) in contexts)
        {
            foreach (var type in LoadableTypes(part).Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
            {
                Plugins.Add(CreatePlugin(type, context));
            }
        }
    }

    // WPF views can't be loaded here (there is no WPF on this machine); every other type can.
    private static IEnumerable<Type> LoadableTypes(Assembly part)
    {
        try
        {
            return part.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            // The types that did load come back with nulls in place of the failed ones, and the
            // nulls are dropped.
            return e.Types.Where(t => t != null);
        }
    }

    private static PluginContext CreateContext(Assembly part, HostOptions options)
    {
        var name = part.GetName().Name;
        // For example, with PluginDir unset and DataDir D, a part named P gets AssemblyDir
        // D/Plugins/P and ContentDir D/Plugins/P/Content.
        var pluginDir = options.PluginDir ?? Path.Combine(options.DataDir, "Plugins");
        return new PluginContext
        {
            AssemblyDir = Path.Combine(pluginDir, name),
            ContentDir = Path.Combine(pluginDir, name, "Content"),
            Spec = new PluginSpec { Name = name },
        };
    }

    private object CreatePlugin(Type type, PluginContext context)
    {
        // Single throws unless the plug-in has exactly one public constructor.
        var constructor = type.GetConstructors().Single();
        // Each parameter is filled in turn: PluginContext with the part's context, a Func<T> with
        // a factory made by CreateFactory<T> through reflection, and anything else with a required
        // service, which throws if its type is not registered.
        var arguments = constructor.GetParameters().Select(p =>
            p.ParameterType == typeof(PluginContext) ? context
            : p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                ? typeof(PluginHost).GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Instance)!
                    .MakeGenericMethod(p.ParameterType.GetGenericArguments()).Invoke(this, null)
                : Services.GetRequiredService(p.ParameterType));
        return constructor.Invoke(arguments.ToArray());
    }

    /// <summary>
    /// The service is resolved on each call of the returned Func, not when the plug-in is created.
    /// </summary>
    private Func<T> CreateFactory<T>() => () => Services.GetRequiredService<T>();

    /// <summary>
    /// Asks the registered document retrievers in their call order; the first answer wins, and a
    /// retriever that throws is logged and passed over.
    /// </summary>
    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        // A lower CallOrder is asked first, and a retriever without the attribute counts as 0;
        // OrderBy is stable, so equal values keep their registration order.
        var retrievers = Services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);
        foreach (var retriever in retrievers)
        {
            try
            {
                var document = retriever.GetDocument(application);
                // A null answer moves on to the next retriever.
                if (document != null)
                    return document;
            }
            catch (Exception e)
            {
                // The failure is only logged, so one retriever that throws can't stop the others.
                ApplicationLog.WriteError($"{retriever.GetType().Name} failed", e);
            }
        }

        // Null when no retriever recognized the application.
        return null;
    }

    /// <summary>
    /// Restores a timeline as the host does: created through its type's factory, then given its
    /// stored properties. The file holds {"type": "...", "key": "...", "properties": {...}}.
    /// </summary>
    public Timeline LoadTimeline(string path)
    {
        // The whole file is read at once; a file without "type" makes GetProperty throw
        // KeyNotFoundException.
        var file = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        var typeName = file.GetProperty("type").GetString();
        var timeline = Registry.Create(typeName, typeName);
        // Without "key", the timeline keeps whatever key Create gave it.
        if (file.TryGetProperty("key", out var key))
            timeline.TimelineKey = key.GetString();
        if (file.TryGetProperty("properties", out var properties))
        {
            // Whole numbers such as 5 become long and others such as 2.5 become double; Clone
            // makes objects and arrays independent of the parsed document.
            foreach (var property in properties.EnumerateObject())
            {
                // Plain values are restored as such; lists and objects are read by the timeline as its own types.
                timeline.Properties[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.True or JsonValueKind.False => property.Value.GetBoolean(),
                    JsonValueKind.Number => property.Value.TryGetInt64(out var number) ? number : property.Value.GetDouble(),
                    _ => property.Value.Clone(),
                };
            }
        }

        return timeline;
    }

    /// <summary>Loads one day of a timeline as the day view does, and waits for the loader's report.</summary>
    public (DayViewLoadResult Result, Exception Error) LoadDay(Timeline timeline, DateTime day)
    {
        // For example, with a day start shift of four hours the window runs from 04:00 on the day
        // to 04:00 on the next.
        var from = day.Date.Add(Settings.GetSnapshot().GetDayStartShift());
        var reported = new TaskCompletionSource<(DayViewLoadResult, Exception)>();
        // The loader is found by timeline type name, and the indexer throws KeyNotFoundException
        // if none is registered; it gets this one timeline, mapped to null.
        Registry.DayViewLoaders[timeline.TimelineType.Name].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, from.AddDays(1),
            (results, error) =>
            {
                // Reports that don't include this timeline are ignored, and TrySetResult keeps
                // only the first one that does.
                if (results.TryGetValue(timeline, out var result))
                    reported.TrySetResult((result, error));
            });
        // Blocks the caller for up to 30 seconds; on timeout the result is null and the error is a
        // TimeoutException.
        return reported.Task.Wait(TimeSpan.FromSeconds(30)) ? reported.Task.Result : (null, new TimeoutException("The loader reported nothing."));
    }

    /// <summary>The timeline's activities from one yyyyMMdd date to another, as the host's reports ask for them.</summary>
    public IEnumerable<Activity> Fetch(Timeline timeline, int startDate, int endDate) =>
        Registry.ActivityFetchers[timeline.TimelineType.Name].Enumerate(timeline, startDate, endDate, null, DefaultNodeBehavior.Include);

    public void Dispose()
    {
        // Plug-ins are disposed first, while the services they may use still exist; the provider
        // then disposes the singletons it created itself, but not the instances registered
        // ready-made.
        foreach (var plugin in Plugins.OfType<IDisposable>())
            plugin.Dispose();
        Services.Dispose();
    }
}

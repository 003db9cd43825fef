using System.Reflection;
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
    public string DataDir { get; set; } = Path.GetFullPath("host-data");
    public string PluginDir { get; set; }
    public Dictionary<string, object> Settings { get; } = [];
}

/// <summary>
/// Loads the plug-ins as the host does: each part's service configurators fill one service
/// collection beside the host's own services, then every [Plugin] class is created from it.
/// </summary>
public class PluginHost : IDisposable
{
    public static readonly Assembly[] Parts =
    [
        typeof(Plugins.BluebeamRevu.BluebeamRevuPluginServiceConfigurator).Assembly,
        typeof(Plugins.CustomTitle.CustomTitlePluginServiceConfigurator).Assembly,
        typeof(Plugins.EdgeChromium.EdgeChromiumPluginServiceConfigurator).Assembly,
        typeof(Plugins.AutoDeskInventor.AutoDeskInventorPluginServiceConfigurator).Assembly,
        typeof(ManicTime.Client.Plugins.WindowsMediaPlayer.WindowsMediaPlayerPluginServiceConfigurator).Assembly,
    ];

    public ServiceProvider Services { get; }
    public List<object> Plugins { get; } = [];

    public PluginHost(HostOptions options)
    {
        var services = new ServiceCollection();
        services.AddLogging(builder => builder.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace));
        options.Settings[AppSettingsExtensions.DataDirSetting] = options.DataDir;
        services.AddSingleton(new GlobalAppSettings(options.Settings));

        var contexts = Parts.ToDictionary(part => part, part => CreateContext(part, options));
        foreach (var (part, context) in contexts)
        {
            foreach (var type in part.GetTypes().Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var configurator = (IServiceConfigurator)(type.GetConstructor([typeof(PluginContext)]) is { } withContext
                    ? withContext.Invoke([context])
                    : Activator.CreateInstance(type));
                configurator.ConfigureServices(services);
            }
        }

        Services = services.BuildServiceProvider();
        foreach (var (part, context) in contexts)
        {
            foreach (var type in part.GetTypes().Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
            {
                Plugins.Add(CreatePlugin(type, context));
            }
        }
    }

    private static PluginContext CreateContext(Assembly part, HostOptions options)
    {
        var name = part.GetName().Name;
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
        var constructor = type.GetConstructors().Single();
        var arguments = constructor.GetParameters().Select(p =>
            p.ParameterType == typeof(PluginContext) ? context
            : p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                ? typeof(PluginHost).GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Instance)!
                    .MakeGenericMethod(p.ParameterType.GetGenericArguments()).Invoke(this, null)
                : Services.GetRequiredService(p.ParameterType));
        return constructor.Invoke(arguments.ToArray());
    }

    private Func<T> CreateFactory<T>() => () => Services.GetRequiredService<T>();

    /// <summary>
    /// Asks the registered document retrievers in their call order; the first answer wins, and a
    /// retriever that throws is logged and passed over.
    /// </summary>
    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        var retrievers = Services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);
        foreach (var retriever in retrievers)
        {
            try
            {
                var document = retriever.GetDocument(application);
                if (document != null)
                    return document;
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError($"{retriever.GetType().Name} failed", e);
            }
        }

        return null;
    }

    public void Dispose()
    {
        foreach (var plugin in Plugins.OfType<IDisposable>())
            plugin.Dispose();
        Services.Dispose();
    }
}

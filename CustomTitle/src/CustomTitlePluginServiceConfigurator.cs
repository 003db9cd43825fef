/*
 * Registers the plugin's services in the container. It creates one jump-list retriever and one
 * title retriever, building the title retriever from the plugin's assembly and content directories
 * and the jump-list retriever.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

using ManicTime;

using Microsoft.Extensions.DependencyInjection;

using Plugins.CustomTitle.Properties;


namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext _pluginContext;


    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
    {
        _pluginContext = pluginContext;
    }
        
    public void ConfigureServices(IServiceCollection services)
    {
        var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
        services.AddSingleton(jumpListRecentFileRetriever);

        var retriver = new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir, jumpListRecentFileRetriever);
        // The same instance is registered under the tracker's document retriever interface and
        // under its own type, so the tracker and CustomTitlePlugin share one object.
        services.AddSingleton<ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver>(retriver);
        services.AddSingleton(retriver);
    }
}

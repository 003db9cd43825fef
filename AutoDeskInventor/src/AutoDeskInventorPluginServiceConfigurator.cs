/*
 * Registers InventorRetriever as the single shared IDocumentRetreiver in the plugin's service
 * collection.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoDeskInventor;

public class AutoDeskInventorPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // One shared instance keeps its per-window document cache between lookups.
        services.AddSingleton<IDocumentRetreiver, InventorRetriever>();
    }
}

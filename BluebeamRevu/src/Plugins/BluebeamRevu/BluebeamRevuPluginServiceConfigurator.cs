/*
 * Registers BluebeamRevuRetriever as a singleton document retriever, so its per-version caches
 * live as long as the container.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.BluebeamRevu;

public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services) =>
        services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
}

/*
 * Adds EdgeChromium92UrlRetreiver to the host's service collection as a singleton
 * IDocumentRetreiver, so PluginHost.GetDocument asks it along with the other registered
 * retrievers.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.EdgeChromium;

public class EdgeChromiumPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, EdgeChromium92UrlRetreiver>();
    }
}

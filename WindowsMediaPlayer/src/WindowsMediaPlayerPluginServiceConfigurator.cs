using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime.Client.Plugins.WindowsMediaPlayer;

public class WindowsMediaPlayerPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services
            .AddSingleton<IDocumentRetreiver, WindowsMediaPlayerRetreiver>()
            .AddSingleton<IDocumentRetreiver, WindowsMediaPlayerLegacyRetreiver>();
    }
}

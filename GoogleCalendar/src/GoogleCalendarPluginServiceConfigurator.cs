/*
 * Adds the plugin's services to the dependency injection container. The calendar service is built
 * directly with the plugin's content directory. The importer, loader and fetcher are singletons
 * created by the container. The wizard view model is transient, so each request gets a new
 * instance.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton(new GoogleCalendarService(_pluginContext.ContentDir));
            services.AddSingleton<GoogleCalendarImporter>();
            services.AddSingleton<GoogleCalendarDayViewLoader>();
            services.AddSingleton<GoogleCalendarActivityFetcher>();
            services.AddTransient<AddGoogleCalendarTimelineViewModel>();
        }
    }
}

/*
 * Registers the plugin's calendar services for dependency injection: one shared day view loader
 * and activity fetcher, and a new wizard view model for each request.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
        services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
    }
}

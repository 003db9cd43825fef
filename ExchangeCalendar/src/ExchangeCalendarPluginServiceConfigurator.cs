/*
 * Registers the plugin's types with the Microsoft dependency injection container. Six are
 * singletons and the wizard view model is transient.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Singletons give one shared instance per container, so any state these types hold is
            // seen by every consumer.
            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<DataAccessApi>();
            // Transient means each resolution creates a new view model instead of reusing an
            // earlier one.
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        }
    }
}

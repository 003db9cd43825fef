/*
 * The plugin constructor registers the Exchange calendar timeline with the host registries, all
 * under the same type name. It creates the timeline type and registers a factory for its timelines
 * and one for their activities. It also registers the day view loader, the activity fetcher, a
 * source type with translated title and description, and the view model factory for adding a
 * timeline. The class has no other members, so all the work happens in construction.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        /// <summary>
        /// Translation key used for the timeline type's title, and also passed as the name of each
        /// new timeline.
        /// </summary>
        private const string Name = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // Multiple instances are allowed, so several Exchange calendar timelines can exist at
            // once.
            var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation(Name)).WithAllowMultipleInstances();
            // Each created timeline takes its display name from the timeline type's default
            // display name.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new ExchangeCalendarTimeline(timelineType,
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    Name,
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Entities on this timeline are SingleGroupActivity objects; each activity from the
            // importer carries exactly one group.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);
            // The source type is enabled and carries a help topic, a 32-pixel icon and a
            // translated description for the add-timeline choice.
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                        () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceTitle"),
                        isEnabled: true)
                    .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                    .WithIcon32Path("Office365.bmp")
                    .WithGetDescription(() =>
                        translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceDescription")));
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, createAddExchangeCalendarSourceTimelineViewModel);
        }
    }
}

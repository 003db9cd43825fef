/*
 * Registers an Outlook calendar timeline type and source type with the host's registries. The
 * constructor does all of the work: it registers the timeline factory, the entity factory, the day
 * view loader, the activity fetcher and the add-timeline view model factory, each under the same
 * type string.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";
        public const string SourceTypeName = "ManicTime/OutlookCalendar";

        /// <summary>
        /// The timeline type uses the same string as the source type.
        /// </summary>
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        public OutlookCalendarPlugin(ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // Allowing multiple instances means several timelines of this type can exist. The name
            // is fetched from the translator each time the lambda runs, not once here.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NameTranslationKey)).WithAllowMultipleInstances();
            // Every timeline this factory creates shares the one captured timelineType and takes
            // its default display name from it.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
                () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, NameTranslationKey, timeline => timeline.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each entity on these timelines is created as a SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);
            // The source and timeline keys are the same string, so registrations under either
            // constant match.
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameTranslationKey)));
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
        }
    }
}

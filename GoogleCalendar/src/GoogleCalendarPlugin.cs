/*
 * Registers the Google Calendar timeline with the host. The static constructor builds the timeline
 * type, timeline factory, source type and source once. Each constructed instance then hands these,
 * plus the injected loader, fetcher and wizard factory, to the host registries. Display names are
 * passed as lambdas, so translations are looked up when asked for, not at startup.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	[Plugin]
	public class GoogleCalendarPlugin
	{
		/// <summary>
		/// Has the same value as TimelineTypeName, so registrations keyed by either string find the
		/// same entries.
		/// </summary>
		public const string SourceTypeName = "ManicTime/GoogleCalendar";
		public const string TimelineTypeName = "ManicTime/GoogleCalendar";

		private const string ResourceNamePrefix = "ManicTime.Plugin.GoogleCalendar.Name";

		private static readonly Func<GoogleCalendarTimeline> createTimeline;
		private static readonly Source<SingleGroupActivity> source;

		static GoogleCalendarPlugin()
		{
			var translator = Finkit.ManicTime.Plugins.Translation.PluginTranslator.Translator;

			var timelineType = new TimelineType(
				TimelineTypeName,
				() => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.TimelineType"),
				() => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.TimelineTypeDescription"));

			// Each call creates a new timeline; its display name defaults to the timeline type's
			// default name.
			createTimeline = () => new GoogleCalendarTimeline(timelineType,
				TimelineTypeName,
				"placeholder.gif", t => t.TimelineType.GetDefaultDisplayName());

			var sourceType = new SourceType(SourceTypeName, () => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.SourceType"));

			// The source pairs both types with a factory that makes a fresh SingleGroupActivity
			// for each entity, used through CreateEntity below.
			source = new Source<SingleGroupActivity>(timelineType, sourceType, () => new SingleGroupActivity());
		}

		/// <summary>
		/// Joins what the static constructor built to the host, with the loader, fetcher and wizard.
		/// </summary>
		public GoogleCalendarPlugin(ITimelineTypeRegistry timelineTypeRegistry,
			ISourceTypeRegistry sourceTypeRegistry,
			GoogleCalendarDayViewLoader loader,
			GoogleCalendarActivityFetcher activityFetcher,
			Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel)
		{
			timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, createTimeline);
			timelineTypeRegistry.RegisterTimeline(source.TimelineType);
			timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, source.CreateEntity);
			sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
			sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, activityFetcher);
			sourceTypeRegistry.RegisterSourceType(source.SourceType);
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
		}
	}
}

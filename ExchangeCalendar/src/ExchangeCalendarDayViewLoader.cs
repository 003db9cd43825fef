/*
 * Loads calendar events for the day view on a background work item, one timeline at a time. For
 * each timeline it may first refresh the shared Office365Credentials from that timeline's stored
 * token. It then asks ExchangeCalendarImporter.GetEvents for activities in the requested local
 * range, passing pe.Decrypt and the timeline's day start shift. The callback runs once per
 * timeline as results arrive, so a caller can get several partial dictionaries. If an Office 365
 * error stops the loop, the timelines still waiting are reported together with null results and a
 * null exception.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using Office365Exceptions;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        private readonly IPE pe;
        private readonly GlobalAppSettings globalAppSettings;
        
        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE pe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.office365CalenderService = office365CalenderService;
            this.pe = pe;
            this.globalAppSettings = globalAppSettings;
        }
        
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // All loading happens inside the work item handed to ThreadHelper.QueueUserWorkItem,
            // and every onLoadComplete call is made from there.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                // Timelines not reported yet; only these get the null result of a failure.
                var unreported = timelinesWithTimestamps.Keys.ToList();
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        Func<Group> createGroup = () => timelineEntityFactory.Create<Group>(timeline);
                        Func<Activity> createActivity = () => timelineEntityFactory.Create<Activity>(timeline);

                        DayStartShift dayStartShift = timeline.DayStartShift;
                        // The cast needs every key to be an ExchangeCalendarTimeline, because the
                        // credentials step reads its AccessToken.
                        var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
                        // The shared credentials start from the token the timeline stored.
                        if (exchangeTimeline.AccessToken != null)
                            credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

                        // The whole fromLocalTime to toLocalTime range goes to the importer in one
                        // call, after the credentials step, which must come first.
                        var activitiesMapped = ExchangeCalendarImporter.GetEvents(exchangeTimeline, createGroup, createActivity,
                            fromLocalTime, toLocalTime, office365CalenderService, pe.Decrypt, dayStartShift);
                        
                        // Each timeline is reported on its own, with its mapped activities and an
                        // empty folder list.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a
                            => new DayViewLoadResult(activitiesMapped, new Folder[0], null)),
                            null);
                        // The timeline is removed only after its callback, so one whose import
                        // threw stays unreported. For example, with timelines A, B and C and a
                        // failure on B, A gets its activities and the catch gives B and C null.
                        unreported.Remove(timeline);
                    }
                }
                catch (EWSNotLicensedException)
                {
                    // An unlicensed account is not passed on as an exception. The callback's
                    // exception argument stays null, and the caller sees only the null results.
                    onLoadComplete(unreported.ToDictionary(a => a, a => (DayViewLoadResult)null), null);
                }
                catch (Office365ExceptionBase)
                {
                    // Any other Office 365 failure is reported the same way as the unlicensed
                    // case.
                    onLoadComplete(unreported.ToDictionary(a => a, a => (DayViewLoadResult)null), null);
                }
            });
        }
    }
}

/*
 * Wizard page that lets the user choose which Outlook calendar folders feed a timeline, and set
 * its title, its poll interval in seconds and whether categories are used; it then creates or
 * updates that timeline. On load it lists every calendar folder through OutlookCalendarImporter.
 * When State.EditedTimeline is set, it restores that timeline's selection, title, interval and
 * category flag. Moving to the next page runs TestConnection on a worker task, which hands the
 * work back to the UI dispatcher, cleans up the interval text and calls SubmitSettings.
 * SubmitSettings does a trial import and only then adds or updates the timeline in the shared
 * wizard state.
 */
using ClientPlugins.Timelines.OutlookCalendar.Properties;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;
        /// <summary>
        /// Seconds held as text for the view. SubmitSettings parses it with int.Parse, so
        /// TestConnection first swaps empty or non-numeric text for the default.
        /// </summary>
        private string _updateInterval;
        private string _title;
        /// <summary>
        /// Stays null until OnViewLoaded fills it. Each item pairs a folder with the user's
        /// checkbox state.
        /// </summary>
        private List<OutlookCalendarModelItem> _outlookCalendars;
        private bool _connectionStatusVisible;
        private Exception _error;
        private bool _useCategories;

        public string UpdateInterval
        {
            get
            {
                return _updateInterval;
            }
            set
            {
                if (_updateInterval == value)
                    return;

                _updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                if (_title == value)
                    return;

                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get
            {
                return _outlookCalendars;
            }
            set
            {
                if (_outlookCalendars == value)
                    return;

                _outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
            }
        }

        public bool ConnectionStatusVisible
        {
            get
            {
                return _connectionStatusVisible;
            }
            set
            {
                if (_connectionStatusVisible == value)
                    return;

                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public Exception Error
        {
            get
            {
                return _error;
            }
            set
            {
                if (_error == value)
                    return;

                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool MultipleCalendars
        {
            get
            {
                // Worked out on each read: null or a single folder gives false, two or more give
                // true.
                return OutlookCalendars != null && OutlookCalendars.Count > 1;
            }
        }

        public bool UseCategories
        {
            get
            {
                return _useCategories;
            }
            set
            {
                if (_useCategories == value)
                    return;

                _useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;

            // Defaults for a new timeline. For an edit, OnViewLoaded overwrites Title,
            // UpdateInterval and UseCategories afterwards.
            Name = Translation.Current[ResourcesLoc.OutlookCalendarTimelineNewTitle];
            Title = Translation.Current[ResourcesLoc.OutlookCalendarTimelineNewTitle];
            UpdateInterval = ResourcesLoc.PollInterval;
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            try
            {
                // If listing the folders throws, the catch shows the error and closes the page
                // with Cancel. The return stops the code below from using the still-null
                // OutlookCalendars.
                var calendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();

                OutlookCalendars = calendarFolders
                    .Select(s => new OutlookCalendarModelItem()
                    {
                        OutlookCalendarFolder = s
                    })
                    .ToList();
            }
            catch (Exception e)
            {
                ViewHelper.ShowError(WindowHost, e);
                OnCloseRequested(MessageButtons.Cancel);
                return;
            }

            // A lone folder is pre-checked, so the user does not have to tick it to get past
            // SubmitSettings' empty-selection check.
            if (OutlookCalendars.Count == 1)
                OutlookCalendars[0].IsChecked = true;

            if (State.EditedTimeline != null)
            {
                // Checks each listed folder whose Id matches a stored OutlookCalendarId. Stored
                // calendars no longer returned by Outlook get no row and are dropped when
                // SubmitSettings rebuilds the list.
                foreach (var calendar in OutlookCalendars)
                {
                    if (((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(s => s.OutlookCalendarId == calendar.OutlookCalendarFolder.Id))
                        calendar.IsChecked = true;
                }

                Title = (string.IsNullOrEmpty(State.EditedTimeline.DisplayName)) ? Translation.Current[ResourcesLoc.OutlookCalendarTimelineNewTitle] : State.EditedTimeline.DisplayName;
                // The stored TimeSpan is shown as whole seconds, e.g. a five-minute interval
                // becomes "300".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            // IsLastPage is constant, but raising it lets the view refresh its navigation buttons
            // once loading has finished.
            OnPropertyChanged(nameof(IsLastPage));
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Task.Run moves the call off the caller's thread. TestConnection then marshals
            // straight back to the dispatcher, so the settings work itself runs on the UI thread.
            return Task.Run(TestConnection);
        }

        /// <summary>
        /// When editing, an already configured calendar keeps its stored color. Any other calendar
        /// gets the fixed RGB (219, 187, 124). SingleOrDefault throws if two stored entries share
        /// an id, and SubmitSettings' catch turns that into Error.
        /// </summary>
        private int CreateColor(string externalId)
        {
            if (State.EditedTimeline != null)
            {
                var calendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(s => s.OutlookCalendarId == externalId);
                if (calendar != null)
                    return calendar.Color;
            }

            return ColorHelper.RgbValuesToColor(219, 187, 124);
        }

        private bool SubmitSettings()
        {
            try
            {
                var outlookCalendars = OutlookCalendars.Where(s => s.IsChecked).
                    Select(s => new OutlookCalendar()
                    {
                        Name = s.OutlookCalendarFolder.Name,
                        OutlookCalendarId = s.OutlookCalendarFolder.Id,
                        Color = CreateColor(s.OutlookCalendarFolder.Id)
                    }).ToList();

                // With nothing checked, this returns false without setting Error, and
                // TestConnection only reveals the status text.
                if (outlookCalendars.Count == 0)
                    return false;

                OutlookCalendarTimeline timeline;

                if (State.EditedTimeline == null)
                {
                    // The plugin's type name is passed for both factory arguments, and the result
                    // is cast to OutlookCalendarTimeline.
                    timeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPluginInfo.Settings.TimelineTypeName, OutlookCalendarPluginInfo.Settings.TimelineTypeName);
                    timeline.SourceTypeName = OutlookCalendarPluginInfo.Settings.TimelineTypeName;
                }
                else
                {
                    timeline = (OutlookCalendarTimeline)State.EditedTimeline;
                }

                timeline.DisplayName = (!string.IsNullOrEmpty(Title)) ? Title : Translation.Current[ResourcesLoc.Timeline_DisplayName];
                // Empty text falls back to DefaultUpdateInterval. Otherwise "60" becomes a
                // 60-second TimeSpan, and non-numeric text throws into the catch below.
                timeline.UpdateInterval = TimeSpan.FromSeconds((string.IsNullOrEmpty(UpdateInterval)) ? OutlookCalendarTimeline.DefaultUpdateInterval : int.Parse(UpdateInterval));

                timeline.SourceAddress = "";
                timeline.OutlookCalendars = outlookCalendars;
                timeline.UseCategories = UseCategories;

                // Trial import over a range that starts and ends at today's date, with the
                // day-start shift from the current settings snapshot. The factories create groups
                // and activities bound to this timeline. If the import throws, control skips the
                // add or update, so the timeline is not registered.
                OutlookCalendarImporter.GetEvents(outlookCalendars, UseCategories,
                    () => _timelineEntityFactory.Create<Group>(timeline),
                    () => _timelineEntityFactory.Create<Activity>(timeline),
                    Clock.Now().Date, Clock.Now().AddDays(0).Date, _globalAppSettings.GetSnapshot().GetDayStartShift());

                // A new timeline is added to the wizard state, while an edited one is updated in
                // place.
                if (State.EditedTimeline == null)
                    State.AddTimeline(timeline);
                else
                    State.UpdateTimeline(timeline);
            }
            catch (Exception e)
            {
                // Exposes the failure to the view. Returning false keeps the wizard on this page.
                Error = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// No page follows this one, which matches IsLastPage being true.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage
        {
            get
            {
                return true;
            }
        }

        private bool TestConnection()
        {
            // Invoke blocks the worker thread until the delegate has run on the UI thread, then
            // returns its bool to CanMoveToNextPage's task.
            return Application.Current.Dispatcher.Invoke(() =>
            {
                // Empty or non-integer input is replaced with the resource default before
                // SubmitSettings parses it. The bound text box shows the replacement.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                {
                    UpdateInterval = ResourcesLoc.PollInterval_Default;
                }

                if (!SubmitSettings())
                {
                    // Shows the connection status to the user. The Error property, if set, carries
                    // the reason.
                    ConnectionStatusVisible = true;
                    return false;
                }
                else
                {
                    return true;
                }
            });
        }
    }
}

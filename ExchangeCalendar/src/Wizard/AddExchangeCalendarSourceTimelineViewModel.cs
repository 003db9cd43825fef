/*
 * Runs the single, final wizard page that links a timeline to Office 365 calendars and saves it
 * into the wizard state. When an existing timeline is edited, OnViewLoaded copies its stored token
 * into the shared Office365Credentials and starts TestConnection at once. TestConnection refreshes
 * the token and then loads the calendar list, checking the calendars the timeline already had.
 * CanMoveToNextPage runs CreateTimeline on the UI dispatcher, which writes the name, interval,
 * color, token data and checked calendar ids into a new or existing timeline. TestConnection and
 * OnCancel share the cancellation source, which is set only while a test runs.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using Finkit.ManicTime.Client.Main.Views;
    using Finkit.ManicTime.Client.Views;
    using Finkit.ManicTime.Common;
    using Finkit.ManicTime.Common.Core;
    using Finkit.ManicTime.Common.Localization;
    using Finkit.ManicTime.Shared.Helpers;
    using Finkit.ManicTime.Shared.Logging;

    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        /// <summary>Credentials that expire within this many minutes are renewed before use.</summary>
        public const int CredentialsMinutesWillBeValidFor = 5;

        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        /// <summary>
        /// Set only before the automatic test of an edited timeline, so that test passes
        /// shouldAuthenticate as false; the finally block clears it, so later tests started by the
        /// command pass true.
        /// </summary>
        private bool isFirstLoading;
        private DelegateCommand testConnectionCommand;
        /// <summary>
        /// Kept as text because the view edits it. It holds whole seconds, and CreateTimeline
        /// parses it with TimeSpan.FromSeconds.
        /// </summary>
        private string updateInterval;
        private string title;
        /// <summary>
        /// Non-null only while TestConnection runs; OnCancel uses that to decide whether there is
        /// anything to cancel.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;
        private bool noCalendarsSelectedMessageVisible;
        private string connectionErrorHelpTopic;
        private bool calendarListVisible;
        private Office365CalendarViewModelItem[] calendarList;

        public DelegateCommand TestConnectionCommand
        {
            get => this.testConnectionCommand;
            set => this.testConnectionCommand = value;
        }

        public string UpdateInterval
        {
            get => this.updateInterval;
            set
            {
                if (this.updateInterval == value)
                    return;

                this.updateInterval = value;
                this.OnPropertyChanged(nameof(this.UpdateInterval));
            }
        }

        public string Title
        {
            get => this.title;
            set
            {
                if (this.title == value)
                    return;

                this.title = value;
                this.OnPropertyChanged(nameof(this.Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => this.connectionStatusVisible;
            set
            {
                if (this.connectionStatusVisible == value) return;
                this.connectionStatusVisible = value;
                this.OnPropertyChanged(nameof(this.ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get => this.isAuthSuccess;
            set
            {
                if (this.isAuthSuccess == value) return;
                this.isAuthSuccess = value;
                this.OnPropertyChanged(nameof(this.IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get => this.error;
            set
            {
                if (this.error == value) return;
                this.error = value;
                this.OnPropertyChanged(nameof(this.Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get => this.noCalendarsSelectedMessageVisible;
            set
            {
                if (this.noCalendarsSelectedMessageVisible == value) return;
                this.noCalendarsSelectedMessageVisible = value;
                this.OnPropertyChanged(nameof(this.NoCalendarsSelectedMessageVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => this.connectionErrorHelpTopic;
            set
            {
                if (this.connectionErrorHelpTopic == value)
                    return;

                this.connectionErrorHelpTopic = value;
                this.OnPropertyChanged(nameof(this.ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get => this.calendarListVisible;
            set
            {
                if (this.calendarListVisible == value)
                    return;

                this.calendarListVisible = value;
                this.OnPropertyChanged(nameof(this.CalendarListVisible));
            }
        }

        public Office365CalendarViewModelItem[] CalendarList
        {
            get => this.calendarList;
            set
            {
                if (this.calendarList == value)
                    return;

                this.calendarList = value;
                this.OnPropertyChanged(nameof(this.CalendarList));
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalenderService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.office365CalenderService = office365CalenderService;

            this.Name = Translation.Current["ourlook_calendar_connection_settings"];
            this.Title = Translation.Current["ourlook_calendar_connection_settings"];
            this.UpdateInterval = "5";
            this.HelpTopic = WebTopics.HelpAddExchangeTimeline;
            this.IsAuthSuccess = false;
            // The command runs TestConnection without awaiting it. OnViewLoaded disables it for
            // the automatic test, and the error path in TestConnection enables it again.
            this.TestConnectionCommand = new DelegateCommand(() => this.TestConnection()) { CanExecute = true };
            this.ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (this.State.EditedTimeline != null)
            {
                this.Title = !string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName)
                                 ? this.State.EditedTimeline.DisplayName
                                 : Translation.Current["ourlook_calendar_connection_settings"];

                // The cast throws InvalidCastException if the edited timeline is of another type.
                var exchangeTimeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;

                // Copies the stored token into the shared credentials so the refresh and a later
                // CreateTimeline both work from it; with no stored token the current credentials
                // are kept.
                if (exchangeTimeline.AccessToken != null)
                    this.credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

                // Shows seconds, so a 300-second interval appears as "300". A fractional value
                // such as "1.5" later fails int.TryParse and is replaced by "5".
                this.UpdateInterval = this.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);

                this.isFirstLoading = true;
                this.TestConnectionCommand.CanExecute = false;
                this.TestConnection();
            }
        }

        /// <summary>
        /// Because the method is async void, callers cannot await it or see its exceptions, so
        /// every failure is caught here and shown through Error.
        /// </summary>
        private async void TestConnection()
        {
            this.Error = null;
            this.ConnectionStatusVisible = false;
            this.NoCalendarsSelectedMessageVisible = false;

            try
            {
                try
                {
                    this.IsRefreshing = true;
                    // A new source is made for each run, and only the token refresh receives its
                    // token; the calendar fetch cannot be cancelled by it.
                    this.cancellationTokenSource = new CancellationTokenSource();
                    this.ShowCancelButton = true;

                    // ConfigureAwait(false) lets the rest of the method run off the UI thread.
                    // That is why the CanExecute change below goes through the dispatcher.
                    await this.authentication.RefreshTokenSilentlyAsync(shouldAuthenticate: this.isFirstLoading == false, this.cancellationTokenSource.Token).ConfigureAwait(false);

                    await this.SetCalendarSources().ConfigureAwait(false);

                    // This point is reached only after both the refresh and the calendar load have
                    // succeeded.
                    this.IsAuthSuccess = true;
                }
                catch (Exception error)
                {
                    this.Error = error;

                    this.CalendarListVisible = false;
                    this.ConnectionStatusVisible = true;
                    // Dispatcher.Invoke marshals this change back to the UI thread, because the
                    // failure may have happened on a pool thread.
                    Application.Current.Dispatcher.Invoke(() => this.TestConnectionCommand.CanExecute = true);
                    this.IsAuthSuccess = false;

                    ApplicationLog.WriteError(error);
                }
            }
            finally
            {
                // Clearing the source here makes OnCancel do nothing once the test has ended,
                // whether it succeeded or failed.
                this.ShowCancelButton = false;
                this.IsRefreshing = false;
                this.isFirstLoading = false;
                this.cancellationTokenSource = null;
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Task.Run only moves the wait off the caller; all the work happens on the UI thread
            // through Dispatcher.Invoke, because CreateTimeline reads bound properties and opens a
            // message box.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                // An empty, non-numeric or overflowing entry such as "abc" or "99999999999"
                // becomes "5". This means int.Parse in CreateTimeline gets a valid number.
                if (string.IsNullOrEmpty(this.UpdateInterval) || int.TryParse(this.UpdateInterval, out _) == false)
                    this.UpdateInterval = "5";

                if (this.CreateTimeline())
                    return true;

                // The status panel is shown only when the failure was not the no-calendars case,
                // meaning CreateTimeline caught an exception and set Error.
                this.ConnectionStatusVisible = this.NoCalendarsSelectedMessageVisible == false;

                return false;
            }));
        }

        private async Task SetCalendarSources()
        {
            // The list is replaced as a whole on every test, so checks made in the view before a
            // retest are lost. Only the ids stored in the edited timeline are checked again.
            this.CalendarList = await this.office365CalenderService.GetCalendarViewModelItems();
            var exchangeTimeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;

            // A new timeline has no edited timeline, so every calendar starts unchecked.
            if (exchangeTimeline != null && exchangeTimeline.SelectedCalendars != null)
                this.CalendarList.Each(d =>
                {
                    if (exchangeTimeline.SelectedCalendars.Contains(d.Id))
                        d.IsChecked = true;
                });

            this.CalendarListVisible = true;
        }

        private int GetColor()
        {
            // An edited timeline keeps its color, and a new one gets this fixed RGB value.
            return this.State.EditedTimeline != null
                       ? ((ExchangeCalendarTimeline)this.State.EditedTimeline).Color
                       : ColorHelper.RgbValuesToColor(242, 235, 202);
        }

        /// <summary>
        /// Returns true only when at least one calendar is checked and the timeline has been added
        /// or updated. Otherwise it returns false, having either shown the no-calendars message or
        /// set Error. If CalendarList is still null because no test has succeeded, the Where call
        /// throws and the catch block sets Error.
        /// </summary>
        private bool CreateTimeline()
        {
            try
            {
                // An edited timeline is changed in place; only a new one comes from the factory.
                var timeline = this.State.EditedTimeline == null
                               ? (ExchangeCalendarTimeline)this.timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.SourceTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName)
                               : (ExchangeCalendarTimeline)this.State.EditedTimeline;

                timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                timeline.DisplayName = !string.IsNullOrEmpty(this.Title) ? this.Title : Translation.Current["ourlook_timeline_tab_name"];
                // Whole seconds: "300" becomes a five-minute interval.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(this.UpdateInterval) ? 5 : int.Parse(this.UpdateInterval));
                timeline.Color = this.GetColor();

                // Any "AccessToken" entry is removed from the property bag before the token fields
                // are written again from the shared credentials.
                timeline.Properties.TryRemove("AccessToken", out _);
                timeline.SerializedTokenCacheFormat = this.credentials.SerializedTokenCacheFormat;
                timeline.AccessToken = this.credentials.AccessToken;
                if (this.credentials.SerializedTokenCache != null)
                    timeline.SerializedTokenCache = this.credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
                // The expiry is stored as ISO 8601 text.
                timeline.ValidUntilUtc = this.credentials.ValidUntilUtc.FormatIso8601();

                // Any "RefreshToken" entry is also removed, and none is written back.
                timeline.Properties.TryRemove("RefreshToken", out _);

                timeline.SourceAddress = "";

                Office365CalendarViewModelItem[] calendarViewItemsArray = this.CalendarList.Where(d => d.IsChecked).ToArray();

                if (calendarViewItemsArray.Any())
                {
                    this.NoCalendarsSelectedMessageVisible = false;
                    // Only the ids of the checked calendars are saved; these are the ids
                    // SetCalendarSources checks again on the next edit.
                    timeline.SelectedCalendars = calendarViewItemsArray.Select(d => d.Id).ToArray();

                    if (this.State.EditedTimeline == null)
                        this.State.AddTimeline(timeline);
                    else
                        this.State.UpdateTimeline(timeline);

                    return true;
                }

                // The message box is not awaited; the flag is set right after it so
                // CanMoveToNextPage keeps the connection status hidden.
                _ = ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["ourlook_select_calendar_title"], Translation.Current["ourlook_select_calendar_help"], MessageButtons.Ok);
                this.NoCalendarsSelectedMessageVisible = true;
            }
            catch (Exception error)
            {
                this.IsAuthSuccess = false;
                this.Error = error;
            }

            return false;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // There is no next page, which matches IsLastPage.
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // The source is read into a local because the finally block in TestConnection can set
            // the field to null at any time. Cancel and close happen only while a test runs;
            // otherwise this override does nothing.
            var source = this.cancellationTokenSource;
            if (source != null)
            {
                source.Cancel();
                source.Dispose();
                this.OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}

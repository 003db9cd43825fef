/*
 * Drives a wizard page that creates a new Google Calendar timeline or edits an existing one. For a
 * new timeline, Authorize asks GoogleCalendarService for an OAuth credential under a key generated
 * for this page, then fetches that account's calendars for the user to check. When editing,
 * OnViewLoaded fetches the list with the timeline's stored key and pre-checks the calendars saved
 * earlier. On finishing, CanMoveToNextPage runs CreateTimeLine on the UI dispatcher, which writes
 * the checked calendar ids into the timeline and adds it to or updates it in the wizard state. The
 * credential, the key and the cancellation source are shared between these steps.
 */
using Google.Apis.Auth.OAuth2;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Client.Main.Views;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Localization;

#pragma warning disable SA1600
namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    #pragma warning restore SA1600
    /// <summary>
    ///     AddGoogleCalendarTimelineViewModel.
    /// </summary>
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly GoogleCalendarService _googleCalendarService;
        private DelegateCommand authorizeCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private string connectionErrorHelpTopic;
        /// <summary>
        /// Set only by GetCredentialAsync and cleared when authorization fails; while it is null,
        /// CreateTimeLine refuses to build a new timeline.
        /// </summary>
        private UserCredential oauthToken;
        /// <summary>
        /// Exists only while Authorize waits for a credential, so OnCancel can abort that wait;
        /// Authorize's finally block sets it back to null.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        ///    AddGoogleCalendarTimelineViewModel constructor.
        /// </summary>
        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this._timelineFactory = timelineFactory;
            this._googleCalendarService = googleCalendarService;

            // Name and Title start from the same translation; Title later becomes the timeline's
            // display name unless the user clears it.
            this.Name = Translation.Current["GoogleCalendarTimeline"];
            this.Title = Translation.Current["GoogleCalendarTimeline"];
            this.HelpTopic = WebTopics.HelpAddGoogleTimeline;

            // Enabled only for new timelines, as set in OnViewLoaded.
            this.AuthorizeCommand = new DelegateCommand(this.Authorize);

            this.ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        ///     Gets the AuthorizeCommand command.
        /// </summary>
        public DelegateCommand AuthorizeCommand
        {
            get
            {
                return this.authorizeCommand;
            }

            private set
            {
                this.authorizeCommand = value;
            }
        }

        /// <summary>
        ///    Gets or sets title.
        /// </summary>
        public string Title
        {
            get
            {
                return this.title;
            }

            set
            {
                if (this.title == value)
                {
                    return;
                }

                this.title = value;
                this.OnPropertyChanged(nameof(this.Title));
            }
        }

        /// <summary>
        ///    Property for message info visibility.
        /// </summary>
        public bool ConnectionStatusVisible
        {
            get
            {
                return this.connectionStatusVisible;
            }

            set
            {
                if (this.connectionStatusVisible == value)
                {
                    return;
                }

                this.connectionStatusVisible = value;
                this.OnPropertyChanged("ConnectionStatusVisible");
                // A second property name is raised as well, so bindings on that name refresh
                // together with the flag.
                this.OnPropertyChanged("ConnectionStatusVisibleAsVisibility");
            }
        }

        /// <summary>
        ///     Gets the last connection attempt error.
        /// </summary>
        public Exception Error
        {
            get
            {
                return this.error;
            }

            set
            {
                // The static Equals also handles nulls, so assigning the same exception again does
                // not show it twice.
                if (Equals(this.error, value))
                {
                    return;
                }

                this.error = value;
                this.OnPropertyChanged(nameof(this.Error));
                // Every change, including the reset to null at the start of Authorize, is passed
                // to ViewHelper.ShowError with the window host.
                ViewHelper.ShowError(this.WindowHost, this.error);
            }
        }

        /// <summary>
        ///     Gets the CalendarList checkBox.
        /// </summary>
        public GoogleCalendarListItem[] CalendarList
        {
            get
            {
                return this.calendarList;
            }

            set
            {
                // Reference comparison: a newly fetched array always replaces the old one, even
                // when its contents are equal.
                if (this.calendarList == value)
                {
                    return;
                }

                this.calendarList = value;
                this.OnPropertyChanged(nameof(this.CalendarList));
            }
        }

        /// <summary>
        ///     Property for CalendarList visibility.
        /// </summary>
        public bool CalendarListVisible
        {
            get
            {
                return this.calendarListVisible;
            }

            set
            {
                if (this.calendarListVisible == value)
                {
                    return;
                }

                this.calendarListVisible = value;
                this.OnPropertyChanged(nameof(this.CalendarListVisible));
            }
        }

        /// <summary>
        ///     Gets or sets connection error help topic.
        /// </summary>
        public string ConnectionErrorHelpTopic
        {
            get
            {
                return this.connectionErrorHelpTopic;
            }

            set
            {
                if (this.connectionErrorHelpTopic == value)
                {
                    return;
                }

                this.connectionErrorHelpTopic = value;
                this.OnPropertyChanged(nameof(this.ConnectionErrorHelpTopic));
            }
        }

        /// <summary>
        ///     Gets a value indicating whether the connection was successful.
        /// </summary>
        public bool ConnectionSuccessful
        {
            get
            {
                // True when editing or once a token exists, and no error is set; for example, a
                // new timeline with a token but a failed list fetch gives false.
                return !(this.State.EditedTimeline == null && this.oauthToken == null)
                       && (this.Error == null);
            }
        }

        /// <summary>
        /// Generated once per page. The same key is passed to the credential request and the
        /// calendar list fetch, and it is stored on a new timeline, which links that timeline to
        /// those credentials.
        /// </summary>
        private readonly string timelineKey = Guid.NewGuid().ToString();

        /// <summary>
        ///     Gets a value indicating whether it can move to the next page.
        /// </summary>
        /// <returns>True if it can.</returns>
        public override async Task<bool> CanMoveToNextPage()
        {
            // StartNew runs on a pool thread, but CreateTimeLine sets bound properties and can
            // show an error, so it is sent back to the UI thread through the dispatcher.
            return await Task.Factory.StartNew(() => this.CreateTimeLineOnDispatcher());
        }

        /// <summary>
        ///     Called when the view is loaded.
        /// </summary>
        /// <param name="isReloaded">Whether reloaded.</param>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            var isNew = this.State.EditedTimeline == null;

            if (!isNew)
            {
                // An edited timeline with no display name gets the default translated name.
                this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName)
                    ? Translation.Current["!GoogleCalendarPlugin.EditTimeline.Wizard.DefaultTimelineName"]
                    : this.State.EditedTimeline.DisplayName;

                // When editing, the list is loaded straight away with the stored key, so the
                // earlier selection appears checked. A fetch error is reported through Error.
                try
                {
                    // Not reached for a new timeline; its list appears only after Authorize.
                    await this.UpdateCalendarList();
                }
                catch (Exception exception)
                {
                    this.Error = exception;
                }
            }

            // Editing reuses the stored key, so authorization can only be started for a new
            // timeline.
            this.AuthorizeCommand.CanExecute = isNew;
        }

        /// <summary>
        ///     Gets a value indicating whether this is the last page.
        /// </summary>
        public override bool IsLastPage
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Returns false, leaving the page open, when a new timeline has no credential or no
        /// calendar is checked; otherwise it records the timeline in the wizard state and returns
        /// true.
        /// </summary>
        private bool CreateTimeLine()
        {
            // Hidden first, so the status reappears only if validation fails below.
            this.ConnectionStatusVisible = false;
            GoogleCalendarTimeline timeline = null;
            if (this.State.EditedTimeline == null)
            {
                if (this.oauthToken == null)
                {
                    // No error is raised here; the user just cannot finish until Authorize
                    // succeeds.
                    return false;
                }

                timeline = (GoogleCalendarTimeline)this._timelineFactory.Create(
                    GoogleCalendarPlugin.TimelineTypeName,
                    GoogleCalendarPlugin.SourceTypeName);
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                timeline.TimelineKey = this.timelineKey;
                // The source address is left empty; calendars are identified by CalendarsToShow
                // and by the key.
                timeline.SourceAddress = string.Empty;
            }
            else
            {
                timeline = (GoogleCalendarTimeline)this.State.EditedTimeline;
            }

            timeline.DisplayName = !string.IsNullOrEmpty(this.Title)
                ? this.Title
                : Translation.Current["!GoogleCalendarPlugin.EditTimeline.Wizard.DefaultTimelineName"];
            // The update interval is fixed at ten minutes for both new and edited timelines.
            timeline.UpdateInterval = TimeSpan.FromMinutes(10);
            // A null list, as after a failed fetch, counts as empty and ends in the no-calendar
            // error below.
            var checkedGoogleList = (this.CalendarList ?? Array.Empty<GoogleCalendarListItem>())
                .Where(google => google.IsChecked)
                .ToArray();
            if (!checkedGoogleList.Any())
            {
                // Assigning Error shows the message at once, and making the status visible keeps
                // the feedback on the page.
                this.Error = new ArgumentException(
                    "!GoogleCalendarPlugin.GoogleCalendarList.ErrorNoCalendarIsChecked");
                this.ConnectionStatusVisible = true;
                return false;
            }

            // Only the ids are stored; UpdateCalendarList matches fetched items against them when
            // the timeline is edited again.
            timeline.CalendarsToShow = checkedGoogleList
                .Select(google => google.Id)
                .ToArray();
            // The same null check as above picks between adding a new timeline and updating the
            // edited one.
            if (this.State.EditedTimeline == null)
            {
                this.State.AddTimeline(timeline);
            }
            else
            {
                this.State.UpdateTimeline(timeline);
            }

            return true;
        }

        /// <summary>
        ///     Gets the next page.
        /// </summary>
        /// <returns>Null.</returns>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        /// <summary>
        ///     Called when cancel is cancelled.
        /// </summary>
        protected override void OnCancel()
        {
            // Acts only while an authorization is pending: it cancels the credential wait,
            // disposes the source and closes the wizard with Cancel.
            if (this.cancellationTokenSource != null)
            {
                this.cancellationTokenSource.Cancel();
                this.cancellationTokenSource.Dispose();
                this.OnCloseRequested(MessageButtons.Cancel);
            }
        }

        private bool CreateTimeLineOnDispatcher()
        {
            // Invoke blocks the pool thread until CreateTimeLine returns on the UI thread, and
            // that bool becomes the result of CanMoveToNextPage.
            return Application.Current.Dispatcher.Invoke(() => this.CreateTimeLine());
        }

        /// <summary>
        /// Handler for AuthorizeCommand. It first waits for a credential, which the user can
        /// cancel, then always tries to load the calendar list and finally shows the connection
        /// status.
        /// </summary>
        private async void Authorize()
        {
            try
            {
                try
                {
                    // Clears the error from any earlier attempt before starting a new one.
                    this.Error = null;
                    this.IsRefreshing = true;
                    // Each attempt gets a fresh source; OnCancel reads it while the await below is
                    // pending.
                    this.cancellationTokenSource = new CancellationTokenSource();
                    this.ShowCancelButton = true;
                    await this.GetCredentialAsync(this.cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    // Ignore
                }
                catch (Exception exception)
                {
                    // Only other failures clear the token; a cancelled attempt leaves oauthToken
                    // as it was.
                    this.oauthToken = null;
                    this.Error = exception;
                }
            }
            finally
            {
                // Runs whether the attempt succeeded, failed or was cancelled, so the busy state
                // and the Cancel button are always reset.
                this.ShowCancelButton = false;
                this.IsRefreshing = false;
                this.cancellationTokenSource = null;
            }

            try
            {
                // Attempted even after a failed or cancelled authorization; any fetch failure is
                // reported through Error.
                await this.UpdateCalendarList();
            }
            catch (Exception exception)
            {
                this.Error = exception;
            }

            // The status is shown only after the list attempt, so it reflects both steps.
            this.OnPropertyChanged("ConnectionStatusHidden");
            this.ConnectionStatusVisible = true;
        }

        /// <summary>
        ///     Gets credential for account.
        /// </summary>
        /// <param name="token">Cancellation Token.</param>
        /// <returns>True if a credential was obtained.</returns>
        private async Task<bool> GetCredentialAsync(CancellationToken token)
        {
            // The credential is looked up under this page's key, and whatever comes back,
            // including null, replaces the stored token.
            var credential = await this._googleCalendarService.GetCredentialsAsync(this.timelineKey, token);
            this.oauthToken = credential;
            return this.oauthToken != null;
        }

        private async Task UpdateCalendarList()
        {
            // Null for a new timeline, which selects the page's generated key below.
            var timeline = (GoogleCalendarTimeline)this.State.EditedTimeline;
            if (timeline == null)
            {
                this.CalendarList = await this._googleCalendarService.GetCalendarList(this.timelineKey);
            }
            else
            {
                // An edited timeline is fetched with the key it was saved with, not the one
                // generated for this page.
                this.CalendarList = await this._googleCalendarService.GetCalendarList(timeline.TimelineKey);
                if (timeline.CalendarsToShow != null)
                {
                    // Pre-checks items whose id is in the saved selection: if CalendarsToShow
                    // holds "a" and "c" and the list has a, b and c, then a and c are checked and
                    // b is left as fetched.
                    this.CalendarList.Each(item =>
                    {
                        if (timeline.CalendarsToShow.Contains(item.Id))
                        {
                            item.IsChecked = true;
                        }
                    });
                }
            }

            // Reached only when the fetch succeeds; a thrown exception leaves the list hidden.
            this.CalendarListVisible = true;
        }
    }
}

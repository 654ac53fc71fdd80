/*
 * Drives one wizard page that either creates a Google Calendar timeline or edits an existing one.
 * For a new timeline, the user runs AuthorizeCommand. It prompts for Google authorization under
 * the current Windows user name, keeps the resulting credential and then loads that account's
 * calendars. For an existing timeline, the calendars load when the view loads, using the
 * timeline's stored user name, and its previously shown calendars are preselected. When the wizard
 * advances, SaveTimeline runs on the UI dispatcher, writes the title and the selected calendar ids
 * into the timeline, and queues it in the shared wizard state.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Page for Google Calendar timeline wizard
    /// </summary>
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        /// <summary>
        /// Timeline factory
        /// </summary>
        private readonly ITimelineFactory timelineFactory;

        /// <summary>
        /// Google Calendar service
        /// </summary>
        private readonly GoogleCalendarService googleCalendarService;

        private string title;

        private bool connectionStatusVisible;

        private Exception error;

        private GoogleCalendarListItem[] calendarList;

        private bool calendarListVisible;

        /// <summary>
        /// Set only by Connect and cleared when authorization throws; SaveTimeline refuses to
        /// create a new timeline while it is null, and ConnectionSuccessful relies on it when no
        /// timeline is being edited.
        /// </summary>
        private UserCredential credential;

        /// <summary>
        /// Non-null only while Authorize is running Connect, which is how OnCancel tells whether
        /// there is an authorization to signal.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// User key used for authorizing and reading calendars of a new timeline
        /// </summary>
        private readonly string user = Environment.UserName;

        /// <summary>
        /// Command for authorizing to Google
        /// </summary>
        public DelegateCommand AuthorizeCommand { get; private set; }

        /// <summary>
        /// Timeline title
        /// </summary>
        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                {
                    return;
                }
                title = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Flag whether connection status is visible
        /// </summary>
        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }
                connectionStatusVisible = value;
                OnPropertyChanged();
                // ConnectionSuccessful is computed rather than stored, so its change is raised
                // here to make bindings re-read it whenever the status indicator toggles.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        /// <summary>
        /// Error that try to connect to Google Calendar
        /// </summary>
        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                {
                    return;
                }
                error = value;
                OnPropertyChanged();
                // Every change, including clearing it back to null, is forwarded to
                // ErrorHandler.Handle.
                ErrorHandler.Handle(error, null);
            }
        }

        /// <summary>
        /// Calendar list
        /// </summary>
        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                {
                    return;
                }
                calendarList = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True if calendar list should be visible
        /// </summary>
        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                {
                    return;
                }
                calendarListVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True if connection to Google Calendar was successful
        /// </summary>
        public bool ConnectionSuccessful => (State.EditedTimeline != null || credential != null) && Error == null;

        /// <summary>
        /// Creates the wizard page
        /// </summary>
        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;
            AuthorizeCommand = new DelegateCommand(Authorize);
            // Starts with the localized default; OnViewLoaded replaces it with the edited
            // timeline's name when that name is not blank.
            Title = R.ResourceManager.GetString("AddTimelineWizard_AddGoogleCalendarTimeline");
            Header = R.ResourceManager.GetString("AddTimelineWizard_AddGoogleCalendarTimeline");
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
        }

        /// <summary>
        /// Called when the page is loaded
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // A null EditedTimeline means the wizard is adding a timeline; an edited one already
            // carries its user name, so authorization is skipped and the authorize button is
            // disabled below.
            var isNewTimeline = State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                Title = string.IsNullOrWhiteSpace(State.EditedTimeline.Name)
                    ? R.ResourceManager.GetString("AddTimelineWizard_AddGoogleCalendarTimeline")
                    : State.EditedTimeline.Name;
                try
                {
                    // Failures go to Error instead of propagating, because an exception from an
                    // async void method has no caller to catch it.
                    await LoadCalendarList();
                }
                catch (Exception e)
                {
                    Error = e;
                }
            }
            AuthorizeCommand.IsEnabled = isNewTimeline;
        }

        /// <summary>
        /// Clears the previous error, shows the busy and connection indicators, and creates a fresh
        /// cancellation source before prompting. A cancelled prompt is swallowed without setting
        /// Error, so the credential keeps whatever value it had before.
        /// </summary>
        private async void Authorize()
        {
            try
            {
                Error = null;
                IsBusy = true;
                ConnectionStatusVisible = true;
                cancellationTokenSource = new CancellationTokenSource();
                await Connect(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException){}
            catch (Exception e)
            {
                // Cleared so that a failed retry cannot leave an earlier credential for
                // SaveTimeline to accept.
                credential = null;
                Error = e;
            }
            finally
            {
                ConnectionStatusVisible = false;
                IsBusy = false;
                cancellationTokenSource = null;
            }
            // The calendar list is loaded whether authorization succeeded, failed or was
            // cancelled; an error here replaces any authorization error in Error.
            try
            {
                await LoadCalendarList();
            }
            catch (Exception e)
            {
                Error = e;
            }
            OnPropertyChanged(nameof(ConnectionSuccessful));
            // Next is enabled after every attempt, because SaveTimeline rechecks the credential
            // and the calendar selection.
            NextEnabled = true;
        }

        /// <summary>
        /// Loads calendars of the account and marks those already used by the timeline
        /// </summary>
        private async Task LoadCalendarList()
        {
            // Cast directly, so any edited timeline reaching this page must be a
            // GoogleCalendarTimeline.
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (timeline == null)
            {
                CalendarList = await googleCalendarService.GetCalendarListAsync(user);
            }
            else
            {
                CalendarList = await googleCalendarService.GetCalendarListAsync(timeline.UserName);
                if (timeline.CalendarsToShow != null)
                {
                    // Only sets selections and never clears them; for example, with
                    // CalendarsToShow {"a","c"} and a returned list a, b, c, items a and c become
                    // checked and b keeps its returned state.
                    EnumerableHelper.Each(CalendarList, c =>
                    {
                        if (timeline.CalendarsToShow.Contains(c.Id))
                        {
                            c.IsSelected = true;
                        }
                    });
                }
            }
            CalendarListVisible = true;
        }

        /// <summary>
        /// Check if we can move to next page
        /// </summary>
        public override async Task<bool> CanMoveToNextPage()
        {
            // SaveTimeline changes bound properties such as NextEnabled and Error, so it is
            // marshalled onto the UI thread via Dispatcher.Invoke from a background task, and its
            // result becomes this page's answer.
            return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(() => SaveTimeline()));
        }

        /// <summary>
        /// Authorizes the user at Google Calendar
        /// </summary>
        private async Task<bool> Connect(CancellationToken ct)
        {
            credential = await googleCalendarService.PromptForCodeAuthorization(user, ct);
            return credential != null;
        }

        /// <summary>
        /// Creates or updates the timeline with the selected calendars
        /// </summary>
        private bool SaveTimeline()
        {
            // Next stays disabled on every return path except the no-selection error, where it is
            // re-enabled so the user can pick a calendar and try again.
            NextEnabled = false;
            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                if (credential == null)
                {
                    return false;
                }
                // A new timeline stores the current Windows user name, which LoadCalendarList
                // later uses to read its calendars when the timeline is edited.
                timeline = (GoogleCalendarTimeline)timelineFactory.CreateTimeline(GoogleCalendarLoaderPlugin.TimelineTypeName, "GoogleCalendar");
                timeline.TimelineTypeName = GoogleCalendarLoaderPlugin.TimelineTypeName;
                timeline.Description = "";
                timeline.UserName = user;
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }
            timeline.Name = string.IsNullOrWhiteSpace(Title)
                ? R.ResourceManager.GetString("AddTimelineWizard_AddGoogleCalendarTimeline")
                : Title;
            timeline.TimeZone = TimeSpan.FromSeconds(0);
            // A list that was never loaded counts as empty, so the no-selection error below is
            // reported instead of a null dereference.
            var items = CalendarList ?? new GoogleCalendarListItem[0];
            var selectedCalendars = items.Where(c => c.IsSelected).ToArray();
            if (!selectedCalendars.Any())
            {
                Error = new Exception("No calendar selected.");
                NextEnabled = true;
                return false;
            }
            // Only calendar ids are stored, in the order of CalendarList; this replaces any ids
            // the edited timeline had before.
            timeline.CalendarsToShow = selectedCalendars.Select(c => c.Id).ToArray();
            // The timeline goes into exactly one of the two state lists, depending on whether the
            // page is adding or editing.
            if (State.EditedTimeline == null)
            {
                State.NewTimelines.Add(timeline);
            }
            else
            {
                State.UpdatedTimelines.Add(timeline);
            }
            return true;
        }

        /// <summary>
        /// Always true, this is the last page of the wizard
        /// </summary>
        public override bool IsLastPage => true;

        /// <summary>
        /// Gets the next page of the wizard by the current state
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // No page follows, consistent with IsLastPage being true.
            return null;
        }

        /// <summary>
        /// Acts only while authorization is pending: it signals the token passed to Connect and
        /// posts a Cancel close message; otherwise this override does nothing.
        /// </summary>
        protected override void OnCancel()
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                PostCloseMessage(MessageButtons.Cancel);
            }
        }
    }
}

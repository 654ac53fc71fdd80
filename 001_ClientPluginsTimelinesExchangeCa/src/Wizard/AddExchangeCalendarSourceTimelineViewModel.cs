/*
 * Drives the single wizard page that names an Exchange calendar timeline, sets its update interval
 * and checks Office 365 access. The constructor sets defaults and, if an access token already
 * exists, starts a connection test at once; OnViewLoaded then copies the name and interval from a
 * timeline being edited and loads its token into the credentials. TestConnection refreshes the
 * token and makes a probe calendar request, storing the outcome in IsAuthSuccess. The wizard may
 * finish only when that flag is true, and CanMoveToNextPage runs the check on the UI dispatcher.
 */
using System;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        public DelegateCommand TestConnectionCommand { get; set; }
        /// <summary>
        /// Minutes as text, bound to the view; it is checked only when the user tries to finish.
        /// </summary>
        public string UpdateInterval
        {
            get { return _timeInterval; }
            set
            {
                if (_timeInterval == value)
                {
                    return;
                }
                _timeInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }
        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                {
                    return;
                }
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }
        /// <summary>
        /// Becomes true after a failed test or a refused finish, so the user sees the connection
        /// status and any Error.
        /// </summary>
        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisibility; }
            set
            {
                if (_connectionStatusVisibility == value)
                {
                    return;
                }

                _connectionStatusVisibility = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }
        /// <summary>
        /// The only gate CanMoveToNextPageInternal uses to allow finishing.
        /// </summary>
        public bool IsAuthSuccess
        {
            get { return _authenticationStatus; }
            set
            {
                if (_authenticationStatus == value)
                {
                    return;
                }
                _authenticationStatus = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get { return _exception; }
            set
            {
                if (_exception == value)
                {
                    return;
                }

                _exception = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// Minutes, the same unit OnViewLoaded uses when it converts DataUpdateInterval with
        /// TotalMinutes.
        /// </summary>
        private const string DefaultUpdateInterval = "60";

        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly IPasswordEncryptor _passwordEncryptor;
        private readonly Office365Authentication _authentication;
        private readonly Office365CalendarService _office365CalenderService;

        private string _timeInterval;
        private string _title;
        private bool _connectionStatusVisibility;
        private bool _authenticationStatus;
        private Exception _exception;

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService, IPasswordEncryptor iPasswordEncryptor)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _authentication = authentication;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _passwordEncryptor = iPasswordEncryptor;

            Header = R.GetString("AddExchangeCalendarSourceTimelineViewModel.Title");
            Title = R.GetString("AddExchangeCalendarSourceTimelineViewModel.Title");
            UpdateInterval = DefaultUpdateInterval;
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;

            TestConnectionCommand = new DelegateCommand(TestConnection) { IsEnabled = true };

            // TestConnection is async void, so the constructor does not wait for it; IsAuthSuccess
            // changes later, when the test completes.
            if (_credentials.AccessToken != null)
            {
                TestConnection();
            }
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            ExchangeCalendarTimeline exchangeTimeline = null;

            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.Name) ? R.GetString("AddExchangeCalendarSourceTimelineViewModel.Title") : State.EditedTimeline.Name;
                var ts = State.EditedTimeline.DataUpdateInterval;
                // TotalMinutes is a double, so 90 minutes gives "90", while 1.5 minutes gives
                // "1.5", which fails int.TryParse at finish and is reset to "60".
                UpdateInterval = ts.TotalMinutes.ToString();
                // The cast throws InvalidCastException if the edited timeline is not an
                // ExchangeCalendarTimeline.
                exchangeTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                if (exchangeTimeline.AccessToken != null)
                {
                    _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
                }
            }
        }

        /// <summary>
        /// Exceptions are caught here and never reach the caller. After the ConfigureAwait(false)
        /// await, the remaining steps, including the property changes, may run on a thread-pool
        /// thread.
        /// </summary>
        private async void TestConnection()
        {
            // Clears the previous result so an old error is not shown while a new attempt runs.
            Error = null;
            ConnectionStatusVisible = false;
            try
            {
                await _authentication.RefreshTokenSilentlyAsync().ConfigureAwait(false);

                // A zero-length window at the current time; the items are discarded, and the call
                // only proves the refreshed token is accepted.
                await _office365CalenderService.GetCalendarItems(Clock.Now().DateTime, Clock.Now().DateTime, null);
                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                // The error is shown and logged, not rethrown, so a failed test leaves the page
                // open with IsAuthSuccess false.
                Error = ex;
                ConnectionStatusVisible = true;
                IsAuthSuccess = false;
                ExceptionLogger.Log(ex);
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(() =>
            {
                // The check sets bound properties, so it runs on the UI dispatcher; the pool
                // thread blocks until it returns, which gives the caller an awaitable Task<bool>.
                return System.Windows.Application.Current.Dispatcher.Invoke<bool>(CanMoveToNextPageInternal);
            });
        }

        /// <summary>
        /// There is only this one page, so there is never a next page and IsLastPage makes
        /// finishing happen here.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage
        {
            get { return true; }
        }

        private bool CanMoveToNextPageInternal()
        {

            int outInterval;
            // An empty or non-integer value, such as "abc", is replaced by "60" and does not block
            // finishing.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out outInterval))
            {
                UpdateInterval = DefaultUpdateInterval;
            }

            if (IsAuthSuccess)
            {
                return true;
            }

            // Shows the status panel so the user can see why finishing was refused.
            ConnectionStatusVisible = true;
            return false;
        }
    }
    
}

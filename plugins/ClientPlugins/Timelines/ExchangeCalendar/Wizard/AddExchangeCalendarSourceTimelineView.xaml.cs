/*
 * Wizard page for adding or editing an Exchange calendar timeline, made of a code-behind view and
 * its view model. The constructor sets default title and interval values and wires the test
 * command. When an existing timeline is edited, OnViewLoaded copies its title, stored credentials
 * and interval into the model and then tests the connection. TestConnection refreshes the Office
 * 365 token and fetches one day of calendar items as a probe, recording the outcome in bindable
 * properties. CanMoveToNextPage repairs the interval text and gates on IsValid, and this is the
 * only page.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    ///     Interaction logic for AddExchangeCalendarSourceTimelineView.xaml
    /// </summary>
    /// <inheritdoc />
    public partial class AddExchangeCalendarSourceTimelineView : ViewControl
    {
        /// <inheritdoc />
        public AddExchangeCalendarSourceTimelineView()
            => InitializeComponent();
    }

    /// <summary>
    ///     The View Model for the view <see cref="AddExchangeCalendarSourceTimelineView" />
    /// </summary>
    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly Office365Authentication m_authentication;

        private readonly Office365CalendarService m_calendarService;

        private readonly Office365Credentials m_credentials;
        private readonly ITimelineEntityFactory m_entityFactory;
        private readonly global::Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings m_globalAppSettings;
        private readonly global::Finkit.ManicTime.Common.Servers.Repositories.IPE m_ipe;
        private readonly ITimelineFactory m_timelineFactory;
        /// <summary>
        /// Stays false for a new timeline and is set true by OnViewLoaded when editing;
        /// TestConnection passes its negation to RefreshTokenSilentlyAsync.
        /// </summary>
        private bool m_connectToGlobalCredentials;
        private DelegateCommand m_testConnectionCommand;

        /// <summary>
        /// Kept as text for binding and parsed only in CanMoveToNextPage; on the edit path it holds
        /// the timeline's interval in seconds.
        /// </summary>
        private string m_updateInterval;

        private string m_title;

        private bool m_connectionStatusVisible;

        private bool m_isAuthSuccess;

        private Exception m_error;

        /// <summary>
        ///     The command that when executed will test connection to the Exchange server
        /// </summary>
        public DelegateCommand TestConnectionCommand
        {
            get => m_testConnectionCommand;
            set => m_testConnectionCommand = value;
        }

        /// <summary>
        ///     The update interval for the timeline
        /// </summary>
        public string UpdateInterval
        {
            get => m_updateInterval;
            set
            {
                // An unchanged value returns early so no redundant change notification is raised.
                if (m_updateInterval == value)
                    return;

                m_updateInterval = value;
                OnPropertyChanged("UpdateInterval");
            }
        }

        /// <summary>
        ///     The title of the timeline
        /// </summary>
        public string Title
        {
            get => m_title;
            set
            {
                if (m_title == value)
                    return;

                m_title = value;
                OnPropertyChanged("Title");
            }
        }

        public bool ConnectionStatusVisible
        {
            get => m_connectionStatusVisible;
            set
            {
                if (m_connectionStatusVisible == value)
                    return;

                m_connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        /// <summary>
        ///     True when authentication to the Exchange server was successful.
        /// </summary>
        public bool IsAuthSuccess
        {
            get => m_isAuthSuccess;
            set
            {
                if (m_isAuthSuccess == value)
                    return;

                m_isAuthSuccess = value;
                OnPropertyChanged("IsAuthSuccess");
            }
        }

        /// <summary>
        ///     Contains the exception if calendar could not be loaded.
        /// </summary>
        public Exception Error
        {
            get => m_error;
            set
            {
                // Exception has no value equality, so only a different instance or null notifies;
                // assigning null clears a previous error.
                if (ReferenceEquals(m_error, value))
                    return;

                m_error = value;
                OnPropertyChanged("Error");
            }
        }

        /// <inheritdoc />
        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalendarService,
            global::Finkit.ManicTime.Common.Servers.Repositories.IPE ipe,
            global::Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings)
        {
            m_timelineFactory = timelineFactory;
            m_entityFactory = timelineEntityFactory;
            m_credentials = credentials;
            m_authentication = authentication;
            m_calendarService = office365CalendarService;
            m_ipe = ipe;
            m_globalAppSettings = globalAppSettings;
            // Name and Title start from the same localized string; OnViewLoaded may later replace
            // Title.
            Name = Finkit.ManicTime.Common.Localization.Translation.Current["ExchangeCalendar_Name"];
            Title = Finkit.ManicTime.Common.Localization.Translation.Current["ExchangeCalendar_Name"];
            UpdateInterval = "15";
            HelpTopic = Finkit.ManicTime.Common.WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;

            // The button is enabled from the start; because TestConnection is async void, the
            // command returns before the test finishes.
            TestConnectionCommand = new DelegateCommand(TestConnection)
            {
                CanExecute = true
            };
        }

        /// <inheritdoc />
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // A null EditedTimeline means a new timeline is being added, so no automatic test
            // runs.
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Finkit.ManicTime.Common.Localization.Translation.Current["ExchangeCalendar_Name"]
                    : State.EditedTimeline.DisplayName;

                // A direct cast, which throws InvalidCastException if the edited timeline is of
                // any other type.
                var exchangeCalendarTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;

                // Only a timeline with a stored access token overwrites the shared credentials;
                // otherwise the current ones stay in place.
                if (exchangeCalendarTimeline.AccessToken != null)
                {
                    m_credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
                }

                // For example, a 15-minute interval gives TotalSeconds 900 and the text "900".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                // Must be set before TestConnection so the token refresh receives false.
                m_connectToGlobalCredentials = true;

                TestConnection();
            }
        }

        /// <inheritdoc />
        public override Task<bool> CanMoveToNextPage()
            => Task.Run(() => System.Windows.Application.Current.Dispatcher.Invoke(
                () =>
                {
                    // Validation runs on the UI thread through the dispatcher because it writes
                    // bound properties; empty or non-integer text such as "abc" or "12.5" is
                    // replaced by "120" before IsValid runs.
                    if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                    {
                        UpdateInterval = "120";
                    }

                    if (IsValid())
                    {
                        return true;
                    }

                    // Showing the status area on failure lets the user see the connection result
                    // or error.
                    ConnectionStatusVisible = true;
                    return false;
                }));

        /// <inheritdoc />
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        /// <inheritdoc />
        public override bool IsLastPage => true;

        private async void TestConnection()
        {
            // Clearing the previous error and hiding the status means a new attempt does not show
            // stale results.
            Error = null;
            ConnectionStatusVisible = false;

            try
            {
                // With ConfigureAwait(false), the property assignments after this await may run on
                // a thread-pool thread.
                await m_authentication.RefreshTokenSilentlyAsync(!m_connectToGlobalCredentials)
                    .ConfigureAwait(false);

                // Acts as a probe whose result is discarded: both range ends are today's midnight,
                // and only whether the call throws matters.
                await m_calendarService.GetCalendarItems(Finkit.ManicTime.Shared.Clock.Now().Date,
                    Finkit.ManicTime.Shared.Clock.Now().Date, null);

                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                // Any failure in the token refresh or the fetch ends up here and is logged and
                // exposed through Error; catching inside the async void method keeps the exception
                // from escaping.
                Error = ex;
                Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(ex);
                ConnectionStatusVisible = true;
                IsAuthSuccess = false;
            }
        }
    }
}

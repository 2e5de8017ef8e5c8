/*
 * Drives the single wizard page that adds or edits a Google Calendar timeline. For a new timeline,
 * the Authorize command asks the calendar service for OAuth credentials under a fresh session name
 * and then lists that session's calendars. For an existing timeline, the list is loaded when the
 * view loads, using the stored TimelineKey, and its saved calendars come pre-checked. When the
 * wizard moves on, CanMoveToNextPage runs SaveOptions on the UI dispatcher. SaveOptions builds or
 * updates the timeline from the title and the checked calendars and hands it to the wizard state.
 * A new timeline can only be saved after sign-in has produced a credential.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        readonly ITimelineFactory timelineFactory;
        readonly GoogleCalendarService googleCalendarService;
        /// <summary>
        /// A new value is made for each view model and serves as the session for credentials and
        /// listing; it becomes the new timeline's TimelineKey, so the saved key matches the session
        /// the user signed into.
        /// </summary>
        readonly string sessionName = Guid.NewGuid().ToString();

        public DelegateCommand AuthorizeCommand { get; private set; }

        private string title;

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                    return;

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        private bool connectionStatusVisible;

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                    return;

                connectionStatusVisible = value;
                // Also raises WindowHost and NextEnabled, so the Next button is re-evaluated
                // whenever the status panel appears or hides.
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                OnPropertyChanged(nameof(WindowHost));
                OnPropertyChanged(nameof(NextEnabled));
            }
        }

        private Exception error;

        /// <summary>
        /// Setting a different value refreshes ConnectionSuccessful and passes the value to
        /// ViewHelper.ShowError, even when it is cleared to null.
        /// </summary>
        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                    return;

                error = value;
                OnPropertyChanged(nameof(ConnectionSuccessful));
                ViewHelper.ShowError(WindowHost, error);
            }
        }

        private GoogleCalendarListItem[] calendarList;

        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                    return;

                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }
        
        private bool calendarListVisible;

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                    return;

                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        /// <summary>
        /// Set by OpenPageAsync and cleared when sign-in throws; SaveOptions refuses a new timeline
        /// while it is null.
        /// </summary>
        UserCredential credential;
        /// <summary>
        /// Holds a value only while a sign-in is running, which is what lets OnCancel stop it.
        /// </summary>
        CancellationTokenSource cts;

        /// <summary>
        /// False for a new timeline before sign-in; otherwise true exactly when no error is held.
        /// For example, editing an existing timeline with Error null gives true even though
        /// credential is null.
        /// </summary>
        public bool ConnectionSuccessful
        {
            get
            {
                if (State.EditedTimeline == null && credential == null)
                    return false;

                return Error == null;
            }
        }
        
        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            Name = Translation.Current["Google Calendar"];
            Title = Translation.Current["Google Calendar"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(Authorize);
        }

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            var isNewTimeline = State.EditedTimeline == null;

            if (!isNewTimeline) 
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Google Calendar"] : State.EditedTimeline.DisplayName;
                
                // Existing timelines skip sign-in and load their calendars at once, using the
                // saved TimelineKey as the session; an error from listing is shown through Error.
                try
                {
                    await LoadCalendarList();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            // Sign-in is offered only for new timelines; an existing one keeps its stored session.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        /// <summary>
        /// Sign-in and listing sit in separate try blocks, so listing is attempted even after
        /// sign-in was cancelled or failed. A listing failure then replaces whatever Error sign-in
        /// left, and a cancellation leaves Error null and the credential unchanged.
        /// </summary>
        async void Authorize()
        {
            // Clears the outcome of an earlier attempt, so a retry that succeeds is shown as such.
            Error = null;

            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                cts = new CancellationTokenSource();
                await OpenPageAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {

            }
            catch (Exception ex)
            {
                credential = null;
                Error = ex;
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so the busy state and cancel
                // button always reset and OnCancel no longer sees a running sign-in.
                ShowCancelButton = false;
                IsRefreshing = false;
                cts = null;
            }

            try
            {
                await this.LoadCalendarList();
            }
            catch(Exception ex)
            {
                Error = ex;
            }

            // ConnectionSuccessful also depends on credential, which raises no change itself, so
            // the property is raised here once both steps have finished.
            OnPropertyChanged(nameof(ConnectionSuccessful));
            ConnectionStatusVisible = true;
        }

        /// <summary>
        /// Lists calendars for the session that applies: the fresh session for a new timeline, or
        /// the stored TimelineKey for an existing one. For an existing timeline, ids found in
        /// CalendarsToShow are checked; with saved ids {a, c} and calendars a, b, c, items a and c
        /// start checked. Service exceptions reach the callers.
        /// </summary>
        async Task LoadCalendarList()
        {
            var timeline = State.EditedTimeline as GoogleCalendarTimeline;
            if (timeline == null)
                CalendarList = await this.googleCalendarService.GetCalendarList(this.sessionName);
            else
            {
                CalendarList = await this.googleCalendarService.GetCalendarList(timeline.TimelineKey);

                if (timeline.CalendarsToShow != null)
                    CalendarList.Each(f => 
                    {
                        if (timeline.CalendarsToShow.Contains(f.Id))
                            f.IsChecked = true;
                    });
            }
            CalendarListVisible = true;
        }

        /// <summary>
        /// Authorize ignores the returned flag; later checks read the stored credential instead.
        /// </summary>
        async Task<bool> OpenPageAsync(CancellationToken cancellationToken)
        {
            this.credential = await this.googleCalendarService.GetCredentialsAsync(this.sessionName, cancellationToken);
            return this.credential != null;
        }

        /// <summary>
        /// Runs SaveOptions through the UI dispatcher from a worker task, because it sets bound
        /// properties and may show an error; its result decides whether the wizard proceeds.
        /// </summary>
        public override async Task<bool> CanMoveToNextPage()
        {
            return await Task.Factory.StartNew(() =>
            {
                return Application.Current.Dispatcher.Invoke(() => this.SaveOptions());
            });
        }

        /// <summary>
        /// Hides the status panel first, so it reappears only on the no-selection path; a new
        /// timeline without a credential returns false with no message.
        /// </summary>
        bool SaveOptions()
        {
            this.ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;

            if (State.EditedTimeline == null)
            {
                if (credential == null)
                    return false;

                timeline = (GoogleCalendarTimeline)this.timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, "Google Calendar"); 
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                timeline.TimelineKey = sessionName;
                timeline.SourceAddress = "";
            }
            else
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;

            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Google Calendar"];
            // Every saved timeline, new or edited, gets a fixed 30-minute update interval.
            timeline.UpdateInterval = TimeSpan.FromMinutes(30);

            // A null list counts as empty, so saving before any list loaded reports that no
            // calendar is selected; with three calendars and two checked, those two ids are
            // stored.
            var selectedItems = (CalendarList ?? new GoogleCalendarListItem[0]).Where((f) => f.IsChecked).ToArray();

            if (!selectedItems.Any())
            {
                this.Error = new ArgumentException("No calendar is selected.");
                this.ConnectionStatusVisible = true;
                return false;
            }

            timeline.CalendarsToShow = selectedItems.Select(f => f.Id).ToArray();

            // EditedTimeline decides between adding and updating, mirroring the choice made when
            // the timeline object was obtained above.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // Only one page exists, so there is no next page and IsLastPage below is always true.
            return null;
        }

        public override bool IsLastPage
        {
            get
            {
                return true;
            }
        }

        protected override void OnCancel()
        {
            // Acts only while a sign-in is running: it cancels the pending credential request and
            // closes with Cancel; otherwise this override does nothing.
            if (this.cts != null)
            {
                this.cts.Cancel();
                this.OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}

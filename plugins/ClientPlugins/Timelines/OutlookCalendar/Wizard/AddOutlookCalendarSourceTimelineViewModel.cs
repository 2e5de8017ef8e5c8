/*
 * Drives the single wizard page that creates or edits an Outlook calendar timeline. On load it
 * copies an edited timeline's title and category setting into the bound properties and lists
 * Outlook's calendar folders, ticking those the timeline already shows. Moving on runs
 * SaveOptions, which refuses an empty selection and otherwise writes the title, categories and
 * ticked calendars to a new or the edited timeline and hands it to the wizard state. The page is
 * the last one, so it has no next page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        /// <summary>
        /// Used only when the wizard state holds no edited timeline.
        /// </summary>
        readonly ITimelineFactory timelineFactory;

        private string title;

        public string Title
        {
            get => title;
            set
            {
                // Equal values return early, so bindings are told only of real changes; the other
                // setters here follow the same rule.
                if (title == value)
                    return;

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        private bool useCategories;

        public bool UseCategories
        {
            get => useCategories;
            set
            {
                if (useCategories == value)
                    return;

                useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        private Exception error;

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                    return;

                error = value;
                OnPropertyChanged(nameof(Error));
                // Each new exception is shown as soon as it is assigned. Assigning the same
                // instance again returns early and shows nothing, but SaveOptions builds a new
                // exception on each refusal, so every failed attempt is shown.
                ViewHelper.ShowError(WindowHost, error);
            }
        }

        private OutlookCalendarModelItem[] calendarList;

        public OutlookCalendarModelItem[] CalendarList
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

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
        {
            this.timelineFactory = timelineFactory;

            Name = Translation.Current["Outlook Calendar"];
            Title = Translation.Current["Outlook Calendar"];
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // The as cast leaves the defaults in place, with no calendar ticked, when nothing is
            // being edited or the edited timeline is of another type.
            var timeline = State.EditedTimeline as OutlookCalendarTimeline;
            if (timeline != null)
            {
                // An empty display name falls back to the translated default title.
                Title = string.IsNullOrEmpty(timeline.DisplayName) ? Translation.Current["Outlook Calendar"] : timeline.DisplayName;
                UseCategories = timeline.UseCategories;
            }

            try
            {
                // The calendar folders are read from Outlook; those an edited timeline shows start ticked.
                CalendarList = OutlookCalendarImporter.GetAllCalendarFolders()
                    .Select(f => new OutlookCalendarModelItem
                    {
                        OutlookCalendarFolder = f,
                        IsChecked = timeline != null && timeline.OutlookCalendars.Any(c => c.OutlookCalendarId == f.Id)
                    })
                    .ToArray();
            }
            catch (Exception ex)
            {
                // When the folders cannot be read, CalendarList keeps its earlier value, which is
                // null on a first load; SaveOptions then treats it as empty and refuses.
                Error = ex;
            }
        }

        public override Task<bool> CanMoveToNextPage() => Task.FromResult(SaveOptions());

        bool SaveOptions()
        {
            // A null list counts as empty, so the check below fails with no calendar selected.
            var selectedItems = (CalendarList ?? new OutlookCalendarModelItem[0]).Where(f => f.IsChecked).ToArray();

            if (!selectedItems.Any())
            {
                Error = new ArgumentException("No calendar is selected.");
                return false;
            }

            var timeline = State.EditedTimeline == null
                ? (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, Title)
                : (OutlookCalendarTimeline)State.EditedTimeline;

            // An empty title is stored as the translated default.
            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Outlook Calendar"];
            timeline.UseCategories = UseCategories;
            // The calendar list is rebuilt from the ticked rows on every save, replacing whatever
            // the timeline held before; each colour comes from RandomColorGenerator, given the
            // folder name.
            timeline.OutlookCalendars = selectedItems
                .Select(f => new OutlookCalendar
                {
                    Name = f.OutlookCalendarFolder.Name,
                    OutlookCalendarId = f.OutlookCalendarFolder.Id,
                    Color = RandomColorGenerator.GetRandomColor(f.OutlookCalendarFolder.Name)
                })
                .ToList();

            // New timelines are added to the state and edited ones updated.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // There is no page after this one, which agrees with IsLastPage.
            return null;
        }

        public override bool IsLastPage => true;
    }
}

/*
 * The only page of the Outlook calendar timeline wizard. When the view loads, it lists all Outlook
 * calendar folders and checks those the edited timeline already shows. On finish it requires at
 * least one checked folder. It then writes the checked folders into a new or the edited timeline
 * and adds or updates it in the wizard state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// Single-page wizard step that lists Outlook's calendar folders and creates or updates an
    /// OutlookCalendarTimeline with the checked ones.
    /// </summary>
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private OutlookCalendarModelItem[] calendarList;
        private Exception error;

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
        {
            this.timelineFactory = timelineFactory;
            // The page title is looked up in the current translation.
            Name = Translation.Current["OutlookCalendarTimeline"];
        }

        public OutlookCalendarModelItem[] CalendarList
        {
            get => calendarList;
            set
            {
                // A reference comparison, so only assigning another array raises the change.
                if (calendarList == value) return;
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                // Raises the change only when a different exception object is assigned.
                if (error == value) return;
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// The folders of an edited timeline come checked.
        /// </summary>
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            try
            {
                // Null when the wizard creates a timeline or edits one of another type, and then
                // no folder is checked.
                var calendars = (State.EditedTimeline as OutlookCalendarTimeline)?.OutlookCalendars;
                // A folder counts as shown when a stored calendar has its id; the names are not
                // compared.
                CalendarList = OutlookCalendarImporter.GetAllCalendarFolders().Select(folder => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = folder,
                    IsChecked = calendars != null && calendars.Any(calendar => calendar.OutlookCalendarId == folder.Id)
                }).ToArray();
            }
            catch (Exception ex)
            {
                // A failure to read the folders leaves CalendarList as it was and is shown through
                // Error.
                Error = ex;
            }
        }

        /// <summary>
        /// With no next page and IsLastPage true, CanMoveToNextPage is where the timeline is saved.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        public override bool IsLastPage => true;

        /// <summary>
        /// At least one folder must be checked; the timeline then shows exactly the checked ones.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            // A list that never loaded counts as empty, and so leads to the error below.
            var folders = (CalendarList ?? []).Where(item => item.IsChecked).Select(item => item.OutlookCalendarFolder).ToArray();
            if (folders.Length == 0)
            {
                // The message is a key, not the text shown to the user.
                Error = new ArgumentException("EmptyCalendarListError");
                return Task.FromResult(false);
            }

            // The edited timeline is changed in place; otherwise a new one of the plug-in's
            // timeline and source type is created.
            var timeline = (OutlookCalendarTimeline)(State.EditedTimeline ?? timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName));
            // The whole list is replaced, so unchecked calendars are dropped. Each folder's colour
            // is drawn again from its name on every save, not kept from before.
            timeline.OutlookCalendars = folders.Select(folder => new OutlookCalendar
            {
                Name = folder.Name,
                OutlookCalendarId = folder.Id,
                Color = RandomColorGenerator.GetRandomColor(folder.Name)
            }).ToList();

            // A new timeline is added to the wizard state and an edited one is updated.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);
            // Returning true lets the wizard finish.
            return Task.FromResult(true);
        }
    }
}

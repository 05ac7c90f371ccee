/*
 * Connects a Google Calendar account to a new or existing timeline on the only page of a wizard.
 * When the page loads for an existing timeline, its calendars are fetched under its stored key and
 * the ones it already shows are checked. For a new timeline, the Authorize command gets a
 * credential under a key made once per page and then fetches the calendars. On finishing,
 * UpdateTimeline runs on the UI dispatcher, writes the checked calendar ids into a new or edited
 * timeline and adds or updates it in the shared wizard state. Cancel stops a pending authorization
 * through the shared token source.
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

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory timelineFactory;
    private readonly GoogleCalendarService googleCalendarService;
    /// <summary>
    /// One key per page instance, used for the credential, for the calendar fetch of a new timeline
    /// and as the saved timeline's TimelineKey, so all three stay linked.
    /// </summary>
    private readonly string timelineKey = Guid.NewGuid().ToString();
    private DelegateCommand authorizeCommand;
    private string title;
    private bool connectionStatusVisible;
    private Exception error;
    private GoogleCalendarListItem[] calendarList;
    private bool calendarListVisible;
    private string connectionErrorHelpTopic;
    private UserCredential credential;
    /// <summary>
    /// Non-null only while an authorization is running, which is how OnCancel knows whether there
    /// is anything to cancel.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;

    public DelegateCommand AuthorizeCommand
    {
        get => authorizeCommand;
        private set => authorizeCommand = value;
    }

    public string Title
    {
        get => title;
        set
        {
            if (title == value) return;
            title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => connectionStatusVisible;
        set
        {
            if (connectionStatusVisible == value) return;
            connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
            OnPropertyChanged(nameof(ConnectionSuccessful));
        }
    }

    /// <summary>
    /// Each different exception assigned here is shown in an error dialog. Authorize clears the
    /// backing field directly, which skips both the dialog and the change notification.
    /// </summary>
    public Exception Error
    {
        get => error;
        set
        {
            if (error == value) return;
            error = value;
            ViewHelper.ShowError(WindowHost, error);
            OnPropertyChanged(nameof(ConnectionSuccessful));
        }
    }

    public GoogleCalendarListItem[] CalendarList
    {
        get => calendarList;
        set
        {
            if (calendarList == value) return;
            calendarList = value;
            OnPropertyChanged(nameof(CalendarList));
        }
    }

    public bool CalendarListVisible
    {
        get => calendarListVisible;
        set
        {
            if (calendarListVisible == value) return;
            calendarListVisible = value;
            OnPropertyChanged(nameof(CalendarListVisible));
        }
    }

    public string ConnectionErrorHelpTopic
    {
        get => connectionErrorHelpTopic;
        set
        {
            if (connectionErrorHelpTopic == value) return;
            connectionErrorHelpTopic = value;
            OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
        }
    }

    /// <summary>
    /// True when an existing timeline is being edited, or when a credential was obtained, and no
    /// error is set. For a new timeline with a null credential it is false even without an error.
    /// </summary>
    public bool ConnectionSuccessful => (State.EditedTimeline != null || credential != null) && Error == null;

    public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
    {
        this.timelineFactory = timelineFactory;
        this.googleCalendarService = googleCalendarService;

        Name = Translation.Current["GoogleCalendarTimeline"];
        Title = Translation.Current["GoogleCalendarTimeline"];
        HelpTopic = WebTopics.HelpAddGoogleTimeline;
        AuthorizeCommand = new DelegateCommand(Authorize);
        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public override async void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);
        // Only new timelines can be authorized. Existing ones reuse the key already stored on the
        // timeline.
        var isNewTimeline = State.EditedTimeline == null;
        if (!isNewTimeline)
        {
            Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? State.EditedTimeline.DisplayName : Translation.Current["GoogleCalendarTimelineTitle"];
            try
            {
                await UpdateCalendarListAsync();
            }
            catch (Exception e)
            {
                Error = e;
            }
        }
        AuthorizeCommand.CanExecute = isNewTimeline;
    }

    /// <summary>
    /// The calendar list is fetched even when authorization was cancelled or failed.
    /// ConnectionSuccessful is raised by hand because credential has no change notification of its
    /// own.
    /// </summary>
    private async void Authorize()
    {
        // The error of an earlier attempt is cleared, so a retry that succeeds shows as connected.
        error = null;
        try
        {
            IsRefreshing = true;
            cancellationTokenSource = new CancellationTokenSource();
            ShowCancelButton = true;
            await AuthorizeAsync(cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            // User cancelled the authorization process.
        }
        catch (Exception ex)
        {
            // Dropping the credential keeps an earlier successful attempt from counting as
            // connected after this failure.
            credential = null;
            Error = ex;
        }
        finally
        {
            ShowCancelButton = false;
            IsRefreshing = false;
            // Clearing the source after each attempt means a later Cancel does nothing here.
            cancellationTokenSource = null;
        }

        try
        {
            await UpdateCalendarListAsync();
        }
        catch (Exception e)
        {
            Error = e;
        }

        OnPropertyChanged(nameof(ConnectionSuccessful));
        ConnectionStatusVisible = true;
    }

    private async Task<bool> AuthorizeAsync(CancellationToken cancellationToken)
    {
        credential = await googleCalendarService.GetCredentialsAsync(timelineKey, cancellationToken);
        // The result mirrors the field. Authorize does not use it and reads credential instead.
        return credential != null;
    }

    private async Task UpdateCalendarListAsync()
    {
        // A null EditedTimeline casts to null, which selects the new-timeline branch.
        var googleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
        if (googleCalendarTimeline == null)
        {
            CalendarList = await googleCalendarService.GetCalendarList(timelineKey);
        }
        else
        {
            CalendarList = await googleCalendarService.GetCalendarList(googleCalendarTimeline.TimelineKey);
            if (googleCalendarTimeline.CalendarsToShow != null)
            {
                // Calendars already shown by the timeline start out checked, so finishing without
                // changes keeps the same selection.
                CalendarList.Each(item =>
                {
                    if (googleCalendarTimeline.CalendarsToShow.Contains(item.Id))
                        item.IsChecked = true;
                });
            }
        }

        CalendarListVisible = true;
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        return null;
    }

    /// <summary>
    /// A single-page wizard: there is no next page, and finishing runs CanMoveToNextPage.
    /// </summary>
    public override bool IsLastPage => true;

    protected override void OnCancel()
    {
        // Cancel only cancels and closes the wizard while authorization is pending. Otherwise this
        // override does nothing.
        if (cancellationTokenSource != null)
        {
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
            OnCloseRequested(MessageButtons.Cancel);
        }
    }

    ///<returns><b>True</b> - TimelineEditorWizard should be closed, <b>False</b> - the wizard should not be closed, and appropriate validation error message(s) should be shown.</returns>
    public override async Task<bool> CanMoveToNextPage()
    {
        // UpdateTimeline sets bindable properties, so it is invoked on the UI dispatcher from a
        // pool task. Its bool becomes the result.
        return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke<bool>(UpdateTimeline));
    }

    private bool UpdateTimeline()
    {
        // Hidden while saving. It is shown again below if no calendar is checked.
        ConnectionStatusVisible = false;

        GoogleCalendarTimeline timeline;
        if (State.EditedTimeline == null)
        {
            // A new timeline cannot be saved before authorization. This returns false without
            // setting an error.
            if (credential == null)
                return false;

            timeline = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.SourceTypeName);
            timeline.SourceAddress = "";
            timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
            timeline.TimelineKey = timelineKey;
        }
        else
            timeline = (GoogleCalendarTimeline)State.EditedTimeline;

        // An empty title falls back to the translated default name.
        timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["GoogleCalendarTimelineTitle"];
        timeline.UpdateInterval = TimeSpan.FromMinutes(1);

        // A null list, for example after a failed fetch, counts as empty and leads to the error
        // below.
        var newItems = (CalendarList ?? []).Where(item => item.IsChecked).ToArray();
        if (!newItems.Any())
        {
            Error = new ArgumentException("EmptyCalendarListError");
            // move back to show error
            ConnectionStatusVisible = true;
            return false;
        }

        // Only ids are stored. Checked items with ids a and b give ["a", "b"].
        timeline.CalendarsToShow = newItems.Select(calendar => calendar.Id).ToArray();

        // Whether the state gets an add or an update depends on whether an existing timeline was
        // being edited.
        if (State.EditedTimeline == null)
            State.AddTimeline(timeline);
        else
            State.UpdateTimeline(timeline);

        return true;
    }
}

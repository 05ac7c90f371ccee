/*
 * A single-page wizard for adding or editing an Office 365 calendar timeline: it signs in, lists
 * the account's calendars and saves the checked ones into the timeline. When an existing timeline
 * is opened, OnViewLoaded restores its title, interval and stored token, then runs TestConnection
 * at once. TestConnection refreshes the token silently and fills CalendarList through
 * UpdateCalendarList. Moving to the next page runs CanMoveToNextPage, which corrects the interval
 * and calls OnApplied to build the timeline and add or update it in State. OnCancel and
 * TestConnection share cancellationTokenSource, which is non-null only while a test runs.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
		readonly Office365Authentication office365Authentication;
		readonly Office365Credentials office365Credentials;
		readonly Office365CalendarService office365CalendarService;

        /// <summary>
        /// Sets the defaults: both names come from the same translation key, and the interval is
        /// "300" seconds. The test command starts enabled, so a new timeline has no connection
        /// until the user runs the test.
        /// </summary>
        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalendarService)
        {
            this.timelineFactory = timelineFactory;
			this.office365Credentials = credentials;
			this.office365Authentication = authentication;
			this.office365CalendarService = office365CalendarService;
            Name = Translation.Current[TranslationKeys.Auth365Wizard_Welcome_TimelineName];
            Title = Translation.Current[TranslationKeys.Auth365Wizard_Welcome_TimelineName];
            UpdateInterval = "300";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            TestConnectionCommand = new DelegateCommand(TestConnection)
            {
                CanExecute = true
            };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}

        public DelegateCommand TestConnectionCommand { get; set; }

        /// <summary>
        /// The interval is held as text in seconds and only parsed in OnApplied. Like the other
        /// properties here, the setter raises a change notice only when the value really changes.
        /// </summary>
        public string UpdateInterval
        {
			get => updateInterval;
			set
			{
				if (updateInterval == value)
				{
					return;
				}

				updateInterval = value;
				OnPropertyChanged(nameof(UpdateInterval));
			}
        }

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
                OnPropertyChanged(nameof(Title));
            }
        }
        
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
				OnPropertyChanged(nameof(ConnectionStatusVisible));
			}
		}

		public bool IsAuthSuccess
		{
			get => authSuccess;
			set
			{
				if (authSuccess == value)
				{
					return;
				}

				authSuccess = value;
				OnPropertyChanged(nameof(IsAuthSuccess));
			}
		}

		/// <summary>
		/// Holds the last exception from a connection test or an apply. Each new test clears it
		/// first.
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
				OnPropertyChanged(nameof(Error));
			}
		}

        public bool NoCalendarsSelectedMessageVisible
		{
			get => noCalendarsSelectedMessageVisible;
			set
			{
				if (noCalendarsSelectedMessageVisible == value)
				{
					return;
				}

				noCalendarsSelectedMessageVisible = value;
				OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
			}
		}
		 
		public string ConnectionErrorHelpTopic
		{
			get => connectionErrorHelpTopic;
			set
			{
				if (connectionErrorHelpTopic == value)
				{
					return;
				}

				connectionErrorHelpTopic = value;
				OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
			}
		}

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
				OnPropertyChanged(nameof(CalendarListVisible));
			}
		}
		 
		/// <summary>
		/// UpdateCalendarList replaces this array as a whole, and OnApplied reads IsChecked from
		/// it. Before a successful load it is null, so OnApplied's Where call throws and its catch
		/// puts that exception in Error.
		/// </summary>
		public Office365CalendarViewModelItem[] CalendarList
        {
            get => calendarList;
			set
			{
				if (calendarList == value)
				{
					return;
				}

				calendarList = value;
				OnPropertyChanged(nameof(CalendarList));
			}
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Only an existing timeline starts a test by itself. A new one waits for
            // TestConnectionCommand.
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current[TranslationKeys.Auth365Wizard_Welcome_TimelineName]
                    : State.EditedTimeline.DisplayName;
                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                // Invariant culture turns 300 seconds into "300" for int.Parse later. A value of
                // 90.5 seconds becomes "90.5", which fails int.TryParse in CanMoveToNextPage and
                // is reset to "300".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);

				if (timeline.AccessToken != null)
                {
                    // Copies the stored token into the shared credentials before the test runs, so
                    // the silent refresh starts from the timeline's own sign-in.
                    this.office365Credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                }

				// Makes TestConnection pass relogin as false. New timelines pass true.
				isExistingTimeline = true;

				// Disabled before the test starts, so that a test that fails, even before its first
				// await, leaves the command enabled again through the catch block.
				TestConnectionCommand.CanExecute = false;

				TestConnection();
			}
		}

        private async Task UpdateCalendarList()
		{
			// The cast yields null for a new timeline, which the check below guards against.
			var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            CalendarList = await office365CalendarService.GetCalendarViewModelItems();

			// Pre-checks calendars by matching Id. For example, stored ids "a" and "c" against a
			// listed a, b, c check a and c and leave b unchecked.
			if (timeline != null && timeline.SelectedCalendars != null)
            {
                EnumerableHelper.Each(CalendarList, cal =>
				{
                    if (timeline.SelectedCalendars.Contains(cal.Id))
                    {
                        cal.IsChecked = true;
                    }
				});
            }

            CalendarListVisible = true;
        }

		private CancellationTokenSource cancellationTokenSource;

		/// <summary>
		/// Test authentication.
		/// </summary>
		private async void TestConnection()
		{
			Error = null;
			ConnectionStatusVisible = false;
			NoCalendarsSelectedMessageVisible = false;

			try
			{
				IsRefreshing = true;

				ShowCancelButton = true;
				cancellationTokenSource = new CancellationTokenSource();

				var relogin = isExistingTimeline == false;
				// After ConfigureAwait(false), the rest may run off the UI thread. For that reason
				// the catch sets CanExecute through the dispatcher.
				await office365Authentication.RefreshTokenSilentlyAsync(relogin, cancellationTokenSource.Token).ConfigureAwait(false);
                await UpdateCalendarList().ConfigureAwait(false);

                IsAuthSuccess = true;
			}
			catch (Exception ex)
			{
                IsAuthSuccess = false;
                Error = ex;
                ApplicationLog.WriteError(ex);
                Application.Current.Dispatcher.Invoke(() => TestConnectionCommand.CanExecute = true);
                CalendarListVisible = false;
                ConnectionStatusVisible = true;
            }
            finally
            {
				ShowCancelButton = false;
				IsRefreshing = false;
				// Clearing the field makes OnCancel do nothing once the test has ended.
				cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// A new timeline gets light grey (244, 244, 244). An edited one keeps its stored color.
        /// </summary>
        private int GetColorNumber() =>
            State.EditedTimeline == null
                ? ColorHelper.RgbValuesToColor(244, 244, 244)
                : ((ExchangeCalendarTimeline)State.EditedTimeline).Color;

        /// <summary>
        /// Returns false without touching State when no calendar is checked or any step throws.
        /// Note that an edited timeline's fields are already changed on the object before the
        /// calendar check can reject it.
        /// </summary>
        private bool OnApplied()
        {
            try
            {
                ExchangeCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    timeline = (ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarTimeline.FullTypeName, ExchangeCalendarTimeline.FullTypeName);
                    timeline.SourceTypeName = ExchangeCalendarTimeline.FullTypeName;
                }
                else
                {
                    timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                }
                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[TranslationKeys.Auth365Wizard_Welcome_TimelineName] : Title;
                // An empty interval falls back to 300 seconds. Non-numeric text throws from
                // int.Parse and lands in the catch, though CanMoveToNextPage normally corrects it
                // first.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 300 : int.Parse(UpdateInterval));
                
                // Drops the AuthenticationCode and PersistentAccessData entries, so only the
                // token, cache and expiry written below describe the sign-in.
                timeline.Properties.TryRemove("AuthenticationCode", out _);
                timeline.AccessToken = office365Credentials.AccessToken;
                timeline.Properties.TryRemove("PersistentAccessData", out _);
                timeline.SerializedTokenCacheFormat = office365Credentials.SerializedTokenCacheFormat;
                timeline.Color = GetColorNumber();
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(office365Credentials.ValidUntilUtc);
                if (office365Credentials.SerializedTokenCache != null)
				{
                    // Each cache element is stored as an int, one per element, so 200 is kept as
                    // 200.
                    timeline.SerializedTokenCache = office365Credentials.SerializedTokenCache.Select(x => (int)x).ToArray();
				}
				timeline.SourceAddress = "";

                var selectedCalendars = CalendarList.Where(x => x.IsChecked).ToArray();
                
                if (!selectedCalendars.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current[TranslationKeys.NoCalendarsSelected_Title], Translation.Current[TranslationKeys.NoCalendarsSelected_Text], MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;                     
                    return false;
                }
                NoCalendarsSelectedMessageVisible = false;
                timeline.SelectedCalendars = selectedCalendars.Select(x => x.Id).ToArray();
                
                // The same null test that chose create or reuse above also picks add or update, so
                // a created timeline is always added.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                    
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }

            }
            catch (Exception ex)
            {
                IsAuthSuccess = false;
                Error = ex;
                return false;
            }

            return true;
        }

        /// <summary>
        /// With no next page and IsLastPage true, the page's Next acts as finish.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Cancel only acts while a connection test is running. It stops the sign-in and closes
            // the wizard.
            // Read once, since a finishing test clears the field on another thread.
            var source = cancellationTokenSource;
            if (source != null)
            {
                source.Cancel();
                source.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        /// <summary>
        /// The work runs inside Dispatcher.Invoke, so OnApplied sets bound properties and shows its
        /// message over MainWindow on the UI thread, while the returned task carries the result.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(() =>
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Text such as "5m" fails TryParse and is replaced with "300", so OnApplied's
                    // int.Parse cannot fail on it.
                    if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                    {
                        UpdateInterval = "300";
                    }

                    if (OnApplied())
                    {
                        return true;
                    }

                    // The connection status is shown only for failures other than an empty
                    // selection, which already has its own message.
                    ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
                    return false;
                }));
        }

		/// <summary>
		/// Set only in OnViewLoaded, and it decides the relogin flag in TestConnection.
		/// </summary>
		private bool isExistingTimeline;
		private string updateInterval;
		private string title;
		private bool connectionStatusVisible;
		private bool authSuccess;
		private Exception error;
		private bool noCalendarsSelectedMessageVisible;
		private string connectionErrorHelpTopic;
		private bool calendarListVisible;
		private Office365CalendarViewModelItem[] calendarList;

	}
}

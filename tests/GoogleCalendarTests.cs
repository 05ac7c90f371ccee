/*
 * Drives the Google calendar plug-in through the test host, using the local calendar server and
 * the sample timeline, and checks the day view, the activity fetcher and the wizard page. Each
 * test builds its own host, so RefusedTimeline can write a token file into a fresh data folder.
 * Activities are compared as TestHost.Describe strings such as "14 11:00-14 12:00 Personal:
 * Dentist (Main Street)".
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

namespace Tests;

public class GoogleCalendarTests
{
    private static readonly DateTime Day = new DateTime(2026, 12, 14);

    [Fact]
    public void Day_view_has_a_group_per_chosen_calendar_timed_events_clipped_and_all_day_events_stretched()
    {
        var host = TestHost.Create();

        // The loader returns either activities or an error. An event running past midnight, such
        // as the 23:30 late call, is cut at 15 00:00, and the all-day trip fills the whole day.
        var (activities, error) = host.LoadDayView(host.SampleTimeline("google-timeline.json"), Day);

        Assert.Null(error);
        Assert.Equal(new[]
        {
            "14 11:00-14 12:00 Personal: Dentist (Main Street)",
            "14 00:00-15 00:00 Personal: Trip (inactive)",
            "14 23:30-15 00:00 Personal: Late call"
        }, activities.Select(TestHost.Describe));
        Assert.Equal(0x9FE1E7, activities[0].Group.Color);
    }

    [Fact]
    public void Activity_fetcher_gives_the_newest_day_first_and_the_latest_end_first_within_a_day()
    {
        var host = TestHost.Create();

        // Over two days the late call comes back split at midnight, with one piece on each day,
        // and the day 15 entries come before the day 14 ones.
        var activities = host.Fetch(host.SampleTimeline("google-timeline.json"), Day, Day.AddDays(1));

        Assert.Equal(new[]
        {
            "15 18:00-15 20:00 Family: Dinner",
            "15 00:00-15 00:30 Personal: Late call",
            "14 00:00-15 00:00 Personal: Trip (inactive)",
            "14 23:30-15 00:00 Personal: Late call",
            "14 11:00-14 12:00 Personal: Dentist (Main Street)"
        }, activities.Select(TestHost.Describe));
    }

    [Fact]
    public void Token_the_service_refuses_reaches_the_day_view_callback_for_that_timeline()
    {
        var host = TestHost.Create();

        var (activities, error) = host.LoadDayView(RefusedTimeline(host), Day);

        Assert.Null(activities);
        Assert.Contains("401", error.GetBaseException().Message);
    }

    [Fact]
    public async Task Wizard_editing_a_timeline_whose_calendar_list_fails_shows_the_error()
    {
        var host = TestHost.Create();
        var page = (AddGoogleCalendarTimelineViewModel)host.Registry.AddTimelineViewModelFactories[GoogleCalendarPlugin.TimelineTypeName]();
        page.State = new TimelineEditorWizardState { EditedTimeline = RefusedTimeline(host) };
        var shown = new TaskCompletionSource();
        // The handler is attached before OnViewLoaded so the ConnectionSuccessful change is not
        // missed. The wait stops after ten seconds.
        page.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(page.ConnectionSuccessful)) shown.TrySetResult(); };

        page.OnViewLoaded(false);

        await shown.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("401", page.Error.GetBaseException().Message);
        Assert.False(page.ConnectionSuccessful);
    }

    private static Timeline RefusedTimeline(Example.PluginHost host)
    {
        // Copies the sample token file to one suffixed "refused", with a token value the server
        // answers with 401. The timeline then gets that key, so it reads the copy.
        var tokens = Path.Combine(host.Settings.GetSnapshot().DataDir(), "Plugins", "GoogleCalendar", "GoogleCalendarTokens", "Google.Apis.Auth.OAuth2.Responses.TokenResponse-");
        File.WriteAllText(tokens + "refused", File.ReadAllText(tokens + "sample-google").Replace("sample-google-token", "refused-token"));
        var timeline = host.SampleTimeline("google-timeline.json");
        timeline.TimelineKey = "refused";
        return timeline;
    }
}

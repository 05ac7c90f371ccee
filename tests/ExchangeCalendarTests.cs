/*
 * Tests the Exchange calendar timeline plug-in through the test host, against an Office 365 sample
 * timeline and an EWS sample timeline loaded from JSON. Day-view loads and activity fetches are
 * turned into text lines by TestHost.Describe and compared in order. A refused token or password
 * shows up as the error the day-view callback gets. One test calls CalendarItemService.GetTimes
 * directly to check the time-zone move and the clipping.
 */
using System;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Xunit;

namespace Tests;

public class ExchangeCalendarTests
{
    /// <summary>
    /// Midnight of the 14th; the day window in every test is Day to Day plus one day.
    /// </summary>
    private static readonly DateTime Day = new DateTime(2026, 12, 14);

    [Fact]
    public void Office365_day_view_has_a_group_per_chosen_calendar_and_events_clipped_to_the_day()
    {
        var host = TestHost.Create();

        var (activities, error) = host.LoadDayView(host.SampleTimeline("office365-timeline.json"), Day);

        Assert.Null(error);
        // Each event is clipped to the day, so Release, which runs past midnight, ends at 15 00:00
        // here. The day view keeps the Work calendar's events ahead of Team's, not ordered by
        // time.
        Assert.Equal(new[]
        {
            "14 09:00-14 10:00 Work: Sync (Room 4) [A, B] (inactive)",
            "14 23:00-15 00:00 Work: Release (inactive)",
            "14 00:00-15 00:00 Work: Holiday (inactive)",
            "14 08:30-14 08:45 Team: Standup (inactive)"
        }, activities.Select(TestHost.Describe));
        // Group colours as host RGB ints, from the first (Work) and last (Team) activity.
        Assert.Equal(0x4F81BD, activities[0].Group.Color);
        Assert.Equal(0xFFFF00, activities[3].Group.Color);
    }

    [Fact]
    public void Office365_day_view_without_chosen_calendars_puts_the_default_calendar_under_the_default_group()
    {
        var host = TestHost.Create();
        var timeline = (ExchangeCalendarTimeline)host.SampleTimeline("office365-timeline.json");
        // With no calendars chosen, only the default calendar's three events are loaded, all under
        // one group.
        timeline.SelectedCalendars = null;

        var (activities, _) = host.LoadDayView(timeline, Day);

        Assert.Equal(3, activities.Length);
        Assert.All(activities, activity => Assert.Equal("Default Calendar", activity.Group.DisplayName));
    }

    [Fact]
    public void Office365_activity_fetcher_gives_the_events_of_each_day_ordered_by_end_time()
    {
        var host = TestHost.Create();

        // The lines cover both the 14th and the 15th. Release shows up as two clipped pieces,
        // 23:00–00:00 and 00:00–01:00. Lines are ordered by end time, e.g. Standup (08:45) comes
        // before Sync (10:00).
        var activities = host.Fetch(host.SampleTimeline("office365-timeline.json"), Day, Day.AddDays(1));

        Assert.Equal(new[]
        {
            "14 08:30-14 08:45 Team: Standup (inactive)",
            "14 09:00-14 10:00 Work: Sync (Room 4) [A, B] (inactive)",
            "14 23:00-15 00:00 Work: Release (inactive)",
            "14 00:00-15 00:00 Work: Holiday (inactive)",
            "15 00:00-15 01:00 Work: Release (inactive)",
            "15 14:00-15 15:00 Work: Planning (inactive)"
        }, activities.Select(TestHost.Describe));
    }

    [Fact]
    public void Office365_token_the_service_refuses_reaches_the_day_view_callback_as_an_error()
    {
        var host = TestHost.Create();
        var timeline = (ExchangeCalendarTimeline)host.SampleTimeline("office365-timeline.json");
        // The sample service refuses this token with HTTP 401, which reaches the callback wrapped;
        // GetBaseException unwraps it.
        timeline.AccessToken = "expired-token";

        var (_, error) = host.LoadDayView(timeline, Day);

        Assert.Contains("401", error.GetBaseException().Message);
    }

    [Fact]
    public void Calendar_item_times_are_moved_from_the_mailbox_time_zone_to_local_time_and_clipped()
    {
        // Tokyo is UTC+9 with no daylight saving, and the expected values hold when local time is
        // UTC. So a 12:00–13:00 item becomes 03:00–04:00. An 08:00–10:00 item becomes 23:00–01:00,
        // which is clipped to 00:00–01:00. A 06:00–09:00 item ends exactly at Day, so it gives
        // null.
        var tokyo = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo");
        CalendarItem Item(int startHour, int endHour) => new CalendarItem
        {
            Start = new DateTimeTimeZone { DateTime = Day.AddHours(startHour) },
            End = new DateTimeTimeZone { DateTime = Day.AddHours(endHour) }
        };

        var inside = CalendarItemService.GetTimes(Item(12, 13), tokyo, Day, Day.AddDays(1));
        var overlapping = CalendarItemService.GetTimes(Item(8, 10), tokyo, Day, Day.AddDays(1));

        Assert.Equal((Day.AddHours(3), Day.AddHours(4)), (inside.StartTime, inside.EndTime));
        Assert.Equal((Day, Day.AddHours(1)), (overlapping.StartTime, overlapping.EndTime));
        Assert.Null(CalendarItemService.GetTimes(Item(6, 9), tokyo, Day, Day.AddDays(1)));
    }

    [Fact]
    public void Ews_day_view_puts_every_item_in_the_default_group_clipped_to_the_day()
    {
        var host = TestHost.Create();

        // EWS items all go under the "Default" group; Offsite covers the whole day and Late review
        // is clipped at midnight.
        var (activities, error) = host.LoadDayView(EwsTimeline(host, "alice:secret"), Day);

        Assert.Null(error);
        Assert.Equal(new[]
        {
            "14 13:00-14 14:00 Default: Budget (Room 1) [Finance] (inactive)",
            "14 00:00-15 00:00 Default: Offsite (inactive)",
            "14 23:00-15 00:00 Default: Late review (inactive)"
        }, activities.Select(TestHost.Describe));
    }

    [Fact]
    public void Ews_activity_fetcher_gives_only_the_items_that_overlap_each_day()
    {
        var host = TestHost.Create();

        // Only Late review crosses midnight, so it alone also appears on the 15th.
        var activities = host.Fetch(EwsTimeline(host, "alice:secret"), Day, Day.AddDays(1));

        Assert.Equal(new[]
        {
            "14 13:00-14 14:00 Default: Budget (Room 1) [Finance] (inactive)",
            "14 00:00-15 00:00 Default: Offsite (inactive)",
            "14 23:00-15 00:00 Default: Late review (inactive)",
            "15 00:00-15 01:00 Default: Late review (inactive)"
        }, activities.Select(TestHost.Describe));
    }

    [Fact]
    public void Ews_wrong_password_reaches_the_day_view_callback_as_an_error()
    {
        var host = TestHost.Create();

        var (_, error) = host.LoadDayView(EwsTimeline(host, "alice:wrong"), Day);

        Assert.Contains("401", error.GetBaseException().Message);
    }

    private static ExchangeCalendarTimeline EwsTimeline(Example.PluginHost host, string account)
    {
        var timeline = (ExchangeCalendarTimeline)host.SampleTimeline("ews-timeline.json");
        // The account is stored as Base64 of UTF-8 "user:password" text; the endpoint points at
        // the test server.
        timeline.Properties["MainAccount"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(account));
        timeline.Properties["EWSEndpoint"] = TestHost.ServerPrefix + "ews/Exchange.asmx";
        return timeline;
    }
}

/*
 * Wraps Office 365 calendar access so that each public call starts from credentials whose access
 * token is still valid for at least five more minutes. Calendars, their items in a date range and
 * the time zone setting are all fetched through the data access API using that token. When a
 * refresh happens and a timeline is given, the new credentials are copied onto the timeline and
 * saved through the messaging client, and the returned timestamp is written back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    private readonly Office365Authentication _authentication;

    /// <summary>
    /// Read after every authentication call, so all later API calls use whatever token and expiry
    /// this object then holds.
    /// </summary>
    private readonly Office365Credentials _credentials;
    private readonly TimelinesMessageClient _timelinesMessageClient;
    private readonly DataAccessApi _dataAccessApi;

    public Office365CalendarService(Office365Credentials credentials, Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
    {
        _credentials = credentials;
        _authentication = authentication;
        _timelinesMessageClient = timelinesMessageClient;
        _dataAccessApi = dataAccessApi;
    }

    /// <summary>
    /// A timeline with a non-empty SelectedCalendars list limits results to calendars with those
    /// IDs; IDs not found are skipped. Otherwise, with no timeline or an empty list, only calendars
    /// flagged as default are used.
    /// </summary>
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to,
        ExchangeCalendarTimeline? timeline = null)
    {
        await RefreshAuthCodeIfNeeded(timeline).ConfigureAwait(false);

        var calendars = await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);
        var selectedCalendarIds = timeline?.SelectedCalendars;
        var selectedCalendars = !selectedCalendarIds.IsNullOrEmpty()
            ? calendars.Where(c => selectedCalendarIds.Contains(c.Id)).ToList()
            : calendars.Where(c => c.IsDefault).ToList();

        foreach (var calendar in selectedCalendars)
        {
            // Buffers all items of one calendar before yielding it, so each yielded result is
            // complete.
            var items = await GetCalendarItems(calendar.Id, from, to).ToArrayAsync();
            yield return new CalendarWithItems(calendar, items);
        }

        async IAsyncEnumerable<CalendarItem> GetCalendarItems(string calendarId, DateTime fromDate, DateTime toDate)
        {
            await foreach (var item in _dataAccessApi
                               .GetCalendarItemsForCalendar(_credentials.AccessToken, calendarId, fromDate, toDate)
                               .ConfigureAwait(false))
            {
                yield return item;
            }
        }
    }

    public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
    {
        await RefreshAuthCodeIfNeeded(timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);
    }

    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        // No timeline is passed, so credentials refreshed here are not saved to any timeline.
        var calendars = await GetCalendars().ConfigureAwait(false);

        return calendars.Select(c => new Office365CalendarViewModelItem
        {
            Id = c.Id,
            Name = c.Name,
            IsChecked = false,
            CalendarColor = ClientColorHelper.FromArgb(c.Color.IsNullOrEmpty()
                ? Office365DefaultCalendarColor.Get()
                : ColorHelper.ToArgb(c.Color))
        }).ToArray();
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
    {
        await RefreshAuthCodeIfNeeded(timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendarTimeZoneSetting(_credentials.AccessToken).ConfigureAwait(false);
    }

    private async Task RefreshAuthCodeIfNeeded(ExchangeCalendarTimeline? timeline,
        CancellationToken cancellationToken = default(CancellationToken))
    {
        // Refreshes early: with ValidUntilUtc at 10:03 and the current time 10:00, 10:03 is before
        // 10:05, so a refresh runs.
        if (_credentials.ValidUntilUtc < DateTimeOffset.UtcNow.Add(TimeSpan.FromMinutes(5)))
        {
            // Without a token cache there is nothing to refresh from, so full authentication runs;
            // otherwise a silent refresh is attempted.
            if (_credentials.SerializedTokenCache == null)
            {
                await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
            }

            if (timeline != null)
            {
                SaveCredentialsToTimeline(timeline);
            }
        }
    }

    private void SaveCredentialsToTimeline(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = _credentials.AccessToken;
        timeline.ValidUntilUtc = _credentials.ValidUntilUtc.FormatIso8601();
        // Each cached byte becomes one int element in the timeline's array.
        timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select<byte, int>(x => x).ToArray();
        timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

        // Waits for the save to finish, then copies the returned timestamp so the in-memory
        // timeline matches the saved one.
        var timelineToReturn = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;

        timeline.Timestamp = timelineToReturn.Timestamp;
    }
}

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>
/// Reads calendars through the Microsoft Graph REST API v1.0, signed with the access token as
/// bearer. The environment variable GRAPH_API_BASE_ADDRESS points it at another server.
/// </summary>
public class DataAccessApi
{
    private const string DefaultBaseAddress = "https://graph.microsoft.com/v1.0/";
    private static readonly HttpClient HttpClient = new HttpClient();
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    private static string BaseAddress => Environment.GetEnvironmentVariable("GRAPH_API_BASE_ADDRESS") ?? DefaultBaseAddress;

    /// <summary>
    /// The mailbox's calendars, one page after another as the service links them.
    /// </summary>
    public async Task<Office365CalendarData[]> GetCalendars(string accessToken)
    {
        var calendars = new List<Office365CalendarData>();
        var url = BaseAddress + "me/calendars";
        while (url != null)
        {
            var page = await Get<Page<Office365CalendarData>>(accessToken, url).ConfigureAwait(false);
            calendars.AddRange(page.Value);
            url = page.NextLink;
        }
        return calendars.ToArray();
    }

    /// <summary>
    /// The calendar's view between from and to, one page after another as the service links them,
    /// with the items' times in the mailbox time zone (the service gives UTC unless asked).
    /// </summary>
    public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
    {
        var timeZone = await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false);
        var url = $"{BaseAddress}me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView" +
                  $"?startDateTime={from.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}&endDateTime={to.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}";
        while (url != null)
        {
            var page = await Get<Page<CalendarItem>>(accessToken, url, $"outlook.timezone=\"{timeZone.TimeZone}\"").ConfigureAwait(false);
            foreach (var item in page.Value)
                yield return item;
            url = page.NextLink;
        }
    }

    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
        Get<Office365TimeZone>(accessToken, BaseAddress + "me/mailboxSettings/timeZone");

    private static async Task<T> Get<T>(string accessToken, string url, string prefer = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (prefer != null)
            request.Headers.Add("Prefer", prefer);
        using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions).ConfigureAwait(false);
    }

    private class Page<T>
    {
        public T[] Value { get; set; }

        [JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}

public class CalendarItemTimes
{
    public CalendarItemTimes(DateTime startTime, DateTime endTime)
    {
        StartTime = startTime;
        EndTime = endTime;
    }

    public DateTime StartTime { get; }
    public DateTime EndTime { get; }
}

public static class CalendarItemService
{
    /// <summary>
    /// The item's start and end, given in the mailbox time zone, as local time clipped to from..to;
    /// null when the item lies outside that range.
    /// </summary>
    public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo mailboxTimeZone, DateTime from, DateTime to)
    {
        var start = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.Start.DateTime, DateTimeKind.Unspecified), mailboxTimeZone, TimeZoneInfo.Local);
        var end = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.End.DateTime, DateTimeKind.Unspecified), mailboxTimeZone, TimeZoneInfo.Local);
        if (start >= to || end <= from)
            return null;
        return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
    }
}

public static class Office365DefaultCalendarColor
{
    /// <summary>
    /// ARGB of the colour shown for a calendar that has none of its own.
    /// </summary>
    public static int Get() => unchecked((int)0xFF0078D4);
}

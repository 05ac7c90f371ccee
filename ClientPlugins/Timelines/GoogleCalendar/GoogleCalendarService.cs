/*
 * Signs a timeline in to Google and reads its calendars and events over the Calendar API v3. Every
 * request first gets the timeline's credential, from the token folder or from consent in the
 * browser. It then sends a bearer GET to the base address. GetCalendarEvents fetches each
 * calendar's entry for its title and colour. It then pages through that calendar's events and
 * turns each into a GoogleCalendarEvent in local time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "000000000000-00000000000000000000000000000000.apps.googleusercontent.com";
        public const string ClientSecret = "000000000000000000000000";
        /// <summary>
        /// Only the read-only calendar scope is requested.
        /// </summary>
        public static string[] Scopes = { "https://www.googleapis.com/auth/calendar.readonly" };
    }

    /// <summary>
    /// Signs in to Google for a timeline and reads its calendars through the Google Calendar API v3.
    /// Tokens are kept per timeline key in a folder under the plug-in's content folder, so a
    /// timeline that signed in once is not asked again. The environment variable
    /// GOOGLE_CALENDAR_API_BASE_ADDRESS points it at another server.
    /// </summary>
    public class GoogleCalendarService
    {
        private const string DefaultBaseAddress = "https://www.googleapis.com/calendar/v3/";
        /// <summary>
        /// One client is shared by all instances and calls.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        /// <summary>
        /// Tokens are stored in this folder under the timeline key, so each timeline keeps its own
        /// sign-in.
        /// </summary>
        private readonly string tokenDir;

        public GoogleCalendarService(string contentDir)
        {
            // The folder lies under the content folder passed in.
            tokenDir = Path.Combine(contentDir, "GoogleCalendarTokens");
        }

        private static string BaseAddress => Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_API_BASE_ADDRESS") ?? DefaultBaseAddress;

        /// <summary>
        /// The stored token of the timeline, or a new one from the user's consent in the browser.
        /// </summary>
        public Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken) =>
            GoogleWebAuthorizationBroker.AuthorizeAsync(
                new ClientSecrets { ClientId = AuthenticationConstants.ClientId, ClientSecret = AuthenticationConstants.ClientSecret },
                AuthenticationConstants.Scopes, timelineKey, cancellationToken, new FileDataStore(tokenDir, true));

        /// <summary>
        /// Every calendar starts unchecked; Name takes the calendar's Summary.
        /// </summary>
        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var calendars = await Get<CalendarList>(timelineKey, "users/me/calendarList").ConfigureAwait(false);
            return calendars.Items.Select(calendar => new GoogleCalendarListItem { Id = calendar.Id, Name = calendar.Summary }).ToArray();
        }

        /// <summary>
        /// One group per calendar with its single events that overlap from..to.
        /// </summary>
        public async Task<GoogleCalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // The groups keep the order of calendarIds, and an empty array of ids gives an empty
            // result without any request.
            var groups = new GoogleCalendarEventGroup[calendarIds.Length];
            for (var i = 0; i < calendarIds.Length; i++)
            {
                var calendarPath = Uri.EscapeDataString(calendarIds[i]);
                // Fetched for each calendar to get its title and colour; the events query below
                // does not return them.
                var calendar = await Get<CalendarListEntry>(timelineKey, "users/me/calendarList/" + calendarPath).ConfigureAwait(false);
                // singleEvents=true expands recurring series into single instances, which
                // orderBy=startTime needs. The bounds carry the local offset, or +00:00 for a UTC
                // DateTime. They are escaped because a + in an offset would otherwise be read as a
                // space.
                var query = $"calendars/{calendarPath}/events?singleEvents=true&orderBy=startTime" +
                            $"&timeMin={Uri.EscapeDataString(new DateTimeOffset(from).ToString("yyyy-MM-ddTHH:mm:sszzz"))}" +
                            $"&timeMax={Uri.EscapeDataString(new DateTimeOffset(to).ToString("yyyy-MM-ddTHH:mm:sszzz"))}";
                var events = new List<GoogleCalendarEvent>();
                string pageToken = null;
                do
                {
                    // The first request has no page token, and later ones add the token of the
                    // previous page.
                    var page = await Get<Events>(timelineKey, pageToken == null ? query : query + "&pageToken=" + Uri.EscapeDataString(pageToken)).ConfigureAwait(false);
                    // An event is all-day when its start has a Date; timed events carry a DateTime
                    // instead.
                    events.AddRange(page.Items.Select(item => new GoogleCalendarEvent
                    {
                        Id = item.Id,
                        Summary = item.Summary,
                        Location = item.Location,
                        Description = item.Description,
                        IsAllDay = item.Start.Date != null,
                        StartTime = item.Start.ToLocalTime(),
                        EndTime = item.End.ToLocalTime()
                    }));
                    // A null token ends the loop after the last page.
                    pageToken = page.NextPageToken;
                } while (pageToken != null);

                // A user's own name for the calendar, SummaryOverride, wins over its Summary, and
                // the colour is converted by ToRgb.
                groups[i] = new GoogleCalendarEventGroup
                {
                    Id = calendar.Id,
                    Title = calendar.SummaryOverride ?? calendar.Summary,
                    Color = calendar.BackgroundColor.ToRgb(),
                    CalendarEvents = events.ToArray()
                };
            }

            return groups;
        }

        /// <summary>
        /// Asks for the credential on every request, so with no stored token any call may open the
        /// browser for consent.
        /// </summary>
        private async Task<T> Get<T>(string timelineKey, string path)
        {
            var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Get, BaseAddress + path);
            // The Google library refreshes a stale access token here before it is sent.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await credential.GetAccessTokenForRequestAsync().ConfigureAwait(false));
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            // A non-success status throws HttpRequestException, which ends GetCalendarEvents for
            // all calendars.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions).ConfigureAwait(false);
        }

        private class CalendarList
        {
            public CalendarListEntry[] Items { get; set; }
        }

        private class CalendarListEntry
        {
            public string Id { get; set; }
            public string Summary { get; set; }
            public string SummaryOverride { get; set; }
            public string BackgroundColor { get; set; }
        }

        private class Events
        {
            public EventItem[] Items { get; set; }
            public string NextPageToken { get; set; }
        }

        private class EventItem
        {
            public string Id { get; set; }
            public string Summary { get; set; }
            public string Location { get; set; }
            public string Description { get; set; }
            public EventTime Start { get; set; }
            public EventTime End { get; set; }
        }

        /// <summary>
        /// A timed event has a DateTime with its offset, an all-day event only a Date.
        /// </summary>
        private class EventTime
        {
            public string Date { get; set; }
            public DateTimeOffset? DateTime { get; set; }

            /// <summary>
            /// A timed event is converted to local time. A Date is parsed in the invariant culture
            /// with no kind, and the DateTimeOffset constructor then gives it the local offset,
            /// which makes it local midnight of that day.
            /// </summary>
            public DateTimeOffset ToLocalTime() => DateTime?.ToLocalTime() ?? new DateTimeOffset(System.DateTime.Parse(Date, System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public string Id { get; set; }
        public string Name { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                // Raises PropertyChanged only on a real change.
                if (isChecked == value) return;
                isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// One calendar's events with its shown title and colour as an integer.
    /// </summary>
    public class GoogleCalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public GoogleCalendarEvent[] CalendarEvents { get; set; }
    }

    /// <summary>
    /// StartTime and EndTime are in local time; an all-day event runs from one local midnight to
    /// another.
    /// </summary>
    public class GoogleCalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
}

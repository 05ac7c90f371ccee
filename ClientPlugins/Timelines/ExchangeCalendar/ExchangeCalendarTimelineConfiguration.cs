/*
 * Bundles what one load of an Exchange calendar timeline needs and passes it to
 * ExchangeCalendarImporter.GetEvents. The day view loader and the activity fetcher each build a
 * new configuration per timeline through Create. Create first copies a stored access token into
 * the shared credentials, then fixes the entity factories, services and day-start shift. The day
 * view asks for its whole range in one call. The fetcher asks one shifted day at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// What one load of a calendar timeline needs: the timeline, how to create its entities, the
    /// calendar service, the decryption of a stored account and the day-start shift.
    /// </summary>
    public class ExchangeCalendarTimelineConfiguration
    {
        public ExchangeCalendarTimeline Timeline { get; private set; }
        public Func<Group> GetNewGroup { get; private set; }
        public Func<Activity> GetNewActivity { get; private set; }
        public Office365CalendarService CalendarService { get; private set; }
        public Func<string, string> DecryptPassword { get; private set; }
        /// <summary>
        /// Read from a settings snapshot in Create, so a later change to the day start reaches only
        /// configurations created after it.
        /// </summary>
        public TimeSpan DayStartShift { get; private set; }

        /// <summary>
        /// A timeline that holds a stored sign-in puts it into the shared credentials first.
        /// </summary>
        public static ExchangeCalendarTimelineConfiguration Create(Timeline timeline, ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials, Office365CalendarService calendarService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            // Any timeline of another type makes this cast throw InvalidCastException before
            // anything else runs.
            var calendarTimeline = (ExchangeCalendarTimeline)timeline;
            // Without a token the shared credentials are left as they are, and the load uses
            // whatever they already hold.
            if (calendarTimeline.AccessToken != null)
                credentials.SetGlobalCredentialsFromTimelineOptions(calendarTimeline);

            // The two factories are called once per entity, and each call returns a new group or
            // activity bound to the timeline passed in.
            return new ExchangeCalendarTimelineConfiguration
            {
                Timeline = calendarTimeline,
                GetNewGroup = () => timelineEntityFactory.Create<Group>(timeline),
                GetNewActivity = () => timelineEntityFactory.Create<Activity>(timeline),
                CalendarService = calendarService,
                DecryptPassword = ipe.Decrypt,
                DayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift()
            };
        }

        /// <summary>
        /// Forwards from and to unchanged; all other arguments come from the properties set in
        /// Create.
        /// </summary>
        public Activity[] GetEvents(DateTime from, DateTime to) =>
            ExchangeCalendarImporter.GetEvents(Timeline, GetNewGroup, GetNewActivity, from, to, CalendarService, DecryptPassword, DayStartShift);
    }

    public partial class ExchangeCalendarDayViewLoader
    {
        /// <summary>
        /// A new configuration is built on each call, so the token copy and the day-start snapshot
        /// are redone for every load.
        /// </summary>
        private ExchangeCalendarTimelineConfiguration GetTimelineConfiguration(Timeline timeline) =>
            ExchangeCalendarTimelineConfiguration.Create(timeline, _timelineEntityFactory, _credentials, _office365CalendarService, _ipe, _globalAppSettings);

        /// <summary>
        /// The whole from..to range goes to the importer in a single call.
        /// </summary>
        private static IEnumerable<Activity> GetActivities(ExchangeCalendarTimelineConfiguration configuration, DateTime from, DateTime to) =>
            configuration.GetEvents(from, to);
    }

    public partial class ExchangeCalendarActivityFetcher
    {
        /// <summary>
        /// Same construction as the day view loader, repeated here for the fetcher's own fields.
        /// </summary>
        private ExchangeCalendarTimelineConfiguration GetTimelineConfiguration(Timeline timeline) =>
            ExchangeCalendarTimelineConfiguration.Create(timeline, _timelineEntityFactory, _credentials, _office365CalendarService, _ipe, _globalAppSettings);

        /// <summary>
        /// Day by day, since the importer keeps an all-day item only on the day its range starts.
        /// </summary>
        private static IEnumerable<Activity> GetActivities(ExchangeCalendarTimelineConfiguration configuration, int startDate, int endDate) =>
            Enumerable.Range(startDate, endDate - startDate + 1).SelectMany(date => configuration.GetEvents(
                WindowsDayStartShiftHelper.AsStartDateTime(date, configuration.DayStartShift),
                WindowsDayStartShiftHelper.AsEndDateTime(date, configuration.DayStartShift)));
    }
}

/*
 * Supplies a timeline's activities for a date range as a sequence sorted by end time. The
 * constructor stores the injected factory, credentials, calendar service, IPE and settings for the
 * partial class's other members. Enumerate looks up the timeline's configuration and fetches
 * activities for the range through GetActivities. The query and defaultNodeBehavior arguments are
 * not used here.
 */
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;


namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalendarService,
            IPE ipe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalendarService = office365CalendarService;
            _globalAppSettings = globalAppSettings;
            _ipe = ipe;	
        }

        /// <summary>
        /// Because this is an iterator, nothing runs until the caller enumerates the result, so
        /// configuration lookup, fetching and any exception they throw all happen during
        /// enumeration.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var configuration = GetTimelineConfiguration(timeline);
            var activities = GetActivities(configuration, startDate, endDate);
            // OrderBy reads the whole fetched sequence before yielding the first activity;
            // activities with equal EndTime keep their fetched order because OrderBy is stable.
            foreach (var activity in activities.OrderBy(a => a.EndTime))
                yield return activity;
        }
    }
}

/*
 * Yields Outlook appointments as activities for the date range of a search or report. The range is
 * walked from endDate down to startDate, and each day's events are read with that day's shifted
 * start and end. Within a day the events come newest end time first.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Supplies appointments as activities for searches and reports, one day at a time, from the
    /// newest day to the oldest.
    /// </summary>
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // The method is a lazy iterator, so the shift is read when enumeration begins, once
            // for all the days.
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
            var outlookTimeline = (OutlookCalendarTimeline)timeline;
            // Counting down makes the newest day come first. A caller that stops early never reads
            // the older days.
            for (var date = endDate; date >= startDate; date--)
            {
                // Each day spans its start to its end as moved by the day-start shift. Every call
                // creates new groups and activities through the factories.
                var events = OutlookCalendarImporter.GetEvents(outlookTimeline.OutlookCalendars, outlookTimeline.UseCategories, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift), WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift), dayStartShift);
                // Sorts only within the day, so the whole sequence is newest first only because
                // the days are also walked newest first.
                foreach (var @event in events.OrderByDescending(a => a.EndTime))
                    yield return @event;
            }
        }
    }
}

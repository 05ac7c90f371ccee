/*
 * Lists a Google Calendar timeline's activities for a range of days, newest first. Enumerate walks
 * the dates backwards from endDate to startDate. It turns each date into a local start and end
 * time using the configured day-start shift and asks GoogleCalendarImporter for that window's
 * events. It yields each day's events sorted by end time descending, so the whole sequence runs
 * from latest to earliest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly GoogleCalendarImporter googleCalendarImporter;
		private readonly GlobalAppSettings globalAppSettings;

		public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.googleCalendarImporter = googleCalendarImporter;
			this.globalAppSettings = globalAppSettings;
		}

		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
		{
			// This is an iterator, so the shift is read only when the caller starts enumerating,
			// and the importer is called once for each day the caller actually consumes.
			var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
			for (var date = endDate; date >= startDate; date--)
			{
				var events = googleCalendarImporter.GetEvents(((GoogleCalendarTimeline) timeline).TimelineKey, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline) timeline).CalendarsToShow, WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift), WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift));
				foreach (var @event in events.OrderByDescending(a => a.EndTime))
					yield return @event;
			}
		}
	}
}

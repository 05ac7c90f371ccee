/*
 * Loads Google Calendar events for the day view on a worker thread, so BeginLoad returns at once.
 * The queued work handles the timelines one at a time and calls onLoadComplete once for each with
 * a one-entry dictionary. That entry holds the events and an empty folder list, or a null result
 * and the exception if that timeline's fetch failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly GoogleCalendarImporter googleCalendarImporter;

		public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.googleCalendarImporter = googleCalendarImporter;
		}

		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			ThreadHelper.QueueUserWorkItem(delegate
			{
				try
				{
					foreach (var timeline in timelinesWithTimestamps.Keys)
					{
						try
						{
							// The importer runs inside the ToDictionary value selector, so its
							// exceptions reach the catch below and the loop continues with the
							// next timeline.
							onLoadComplete(new[] {timeline}.ToDictionary(a => a, a =>
							{
								var events = googleCalendarImporter.GetEvents(((GoogleCalendarTimeline) a).TimelineKey, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline) a).CalendarsToShow, fromLocalTime, toLocalTime);
								return new DayViewLoadResult(events, new Folder[0], null);
							}), null);
						}
						catch (Exception e)
						{
							onLoadComplete(new[] {timeline}.ToDictionary(a => a, a => (DayViewLoadResult) null), e);
						}
					}
				}
				catch (Exception e)
				{
					// Reached if an inner onLoadComplete call itself throws; every timeline,
					// including ones already delivered, is then reported as null with that
					// exception.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary<Timeline, Timeline, DayViewLoadResult>(a => a, a => null), e);
				}
			});
		}
	}
}

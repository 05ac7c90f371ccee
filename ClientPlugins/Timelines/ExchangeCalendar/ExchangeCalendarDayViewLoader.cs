/*
 * Loads calendar activities for several timelines on a worker thread and hands them back through a
 * callback. BeginLoad queues one work item that walks the timeline keys and resolves each
 * configuration. It fetches activities between the two local times and records them with an empty
 * folder array. The timestamp values of the input dictionary are ignored. An exception ends the
 * loop, and the callback then gets the results gathered so far plus that exception, or null when
 * every timeline loaded.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(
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
        /// Returns as soon as the work is queued; onLoadComplete is called from the queued work
        /// item rather than from the caller's thread.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
	    ThreadHelper.QueueUserWorkItem(delegate
            {
		Exception exception = null;
		var results = new Dictionary<Timeline, DayViewLoadResult>();
                try
                {
		    // The keys are read when the work item runs, not when BeginLoad is called.
		    var timelines = timelinesWithTimestamps.Keys.ToList();
		    foreach (Timeline timeline in timelines)
                    {
                        var configuration = GetTimelineConfiguration(timeline);
                        // ToArray forces the fetch inside the try block, so fetch errors are
                        // caught here instead of surfacing later when the result is enumerated.
                        var activities = GetActivities(configuration, fromLocalTime, toLocalTime).ToArray();
                        results[timeline] = new DayViewLoadResult(activities, new Folder[0], null);
                    }
		}
                catch (Exception ex)
                {
                    exception = ex;
                }
                // This call sits outside the try block, so an exception thrown by the callback
                // itself is not caught here.
                onLoadComplete(results, exception);
            });
        }
    }
}

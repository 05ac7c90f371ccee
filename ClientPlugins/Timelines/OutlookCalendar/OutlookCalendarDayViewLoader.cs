/*
 * Loads Outlook appointments for the day view on a worker thread. BeginLoad returns at once. The
 * callback is then called once for each timeline, with either its events or the exception it
 * raised.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Loads appointments for the day view on a worker thread and reports the result for each
    /// timeline through the callback.
    /// </summary>
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // The work is queued, so the calling thread is not blocked while Outlook is read.
            ThreadHelper.QueueUserWorkItem(delegate
            {
                // Read once and used for every timeline of this load.
                var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
                // Each timeline is reported on its own, so one failing timeline does not stop the rest.
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    // A failure inside this block, including a failed cast, is reported for this
                    // timeline alone.
                    try
                    {
                        // Throws InvalidCastException for a timeline of another type, which the
                        // catch below reports.
                        var outlookTimeline = (OutlookCalendarTimeline)timeline;
                        var events = OutlookCalendarImporter.GetEvents(outlookTimeline.OutlookCalendars, outlookTimeline.UseCategories, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), fromLocalTime, toLocalTime, dayStartShift);
                        // A one-entry dictionary per timeline, with no folders and no third value.
                        // An empty input dictionary means the callback is never called.
                        onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { [timeline] = new DayViewLoadResult(events, new Folder[0], null) }, null);
                    }
                    catch (Exception e)
                    {
                        // The failed timeline maps to null and the exception is passed beside it.
                        onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { [timeline] = null }, e);
                    }
                }
            });
        }
    }
}

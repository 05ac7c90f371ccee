/*
 * Turns calendar events fetched for a timeline into grouped activities clipped to a requested time
 * range. GetEvents waits on the service's async result, creates one group per returned event
 * group, and maps each kept event to an activity attached to that group. All-day events are kept
 * only when they cover the whole range, measured with the configured day start shift.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
            // Result blocks the calling thread until the fetch completes, and SelectMany flattens
            // each group's activities into one array.
            return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result.SelectMany(calendarEventGroup =>
            {
                var group = createGroup();
                group.DisplayName = calendarEventGroup.Title;
                group.DisplayKey = group.DisplayName;
                group.Color = calendarEventGroup.Color;
                group.SourceId = calendarEventGroup.Id;

                // A fresh settings snapshot is read for every group.
                var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

                // Timed events always pass; an all-day event passes only if its unshifted start is
                // at or before from's shifted day start and its unshifted end is at or after to's.
                return calendarEventGroup.CalendarEvents.Where(calendarEvent => !calendarEvent.IsAllDay || (DateTimeHelper.FromUnshiftedDateTime(calendarEvent.StartTime.DateTime) <= from.AsStartDate(dayStartShift) && DateTimeHelper.FromUnshiftedDateTime(calendarEvent.EndTime.DateTime) >= to.AsStartDate(dayStartShift))).Select(calendarEvent =>
                {
                    var activity = createActivity();
                    // Joining the group id with the event id keeps one event id apart across
                    // different groups.
                    activity.SourceId = $"{group.GroupId}/{calendarEvent.Id}";
                    activity.DisplayName = calendarEvent.Summary + (!string.IsNullOrEmpty(calendarEvent.Location) ? $" ({calendarEvent.Location})" : "");
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(calendarEvent.Description);
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(calendarEvent.Description);
                    activity.Group = group;

                    if (calendarEvent.IsAllDay)
                    {
                        // All-day events fill the whole requested range and are marked inactive.
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }
                    else
                    {
                        // Clamps the event to the range, e.g. range 9:00–10:00 and event
                        // 8:00–10:30 give 9:00–10:00.
                        activity.StartTime = from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
                        activity.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
                    }

                    return activity;
                });
            }).ToArray();
        }
    }
}

/*
 * Turns calendar entries for a date range into timeline activities, either from an Exchange Web
 * Services endpoint or from Office 365 calendars, depending on which settings the timeline
 * carries. The public GetEvents picks the source, fetches items over a window one day wider on
 * each side, and hands them to the matching private GetEvents overload. Both overloads follow the
 * same path: skip unwanted items, build a display name from subject, location and categories, set
 * start and end, attach a group, and collect the result. All-day items are stretched to cover the
 * whole requested range, while timed items are limited to it.
 */
using ManicTime.Office365Calendar.Models;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime.Office365Calendar;
using System.Collections.Concurrent;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// The EWS branch is tried first, so a timeline that has both EWS settings and an access
        /// token is read through EWS.
        /// </summary>
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalendarService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            if (timeline.Properties.TryGetValue("MainAccount", out var account) &&
                timeline.Properties.TryGetValue(ExchangeCalendarTimelineEditorWizardState.EWSEndpointSettingName, out var serverUrl))
            {
                // The fetch range is widened by a day on each side, so from Mon 00:00 and to Tue
                // 00:00 fetch Sun 00:00 to Wed 00:00. The stored MainAccount value goes through
                // decryptPassword before it is passed on.
                var ewsItems = ExchangeCalendarService.GetCalendarItems((string)serverUrl,
                    decryptPassword((string)account), from.AddDays(-1), to.AddDays(1));
                return GetEvents(getNewActivity, getNewGroup, ewsItems, from, to, dayStartShift);
            }

            if (timeline.AccessToken != null)
            {
                // .Result blocks until the async calls finish, and any failure surfaces as an
                // AggregateException.
                var calendarData =
                    office365CalendarService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync().Result;
                var office365TimeZone = office365CalendarService.GetTimezoneSetting(timeline).Result;
                // When no calendars are selected, the last argument is true and every calendar is
                // labelled as the default calendar.
                return GetEvents(getNewActivity, getNewGroup, calendarData, from, to, dayStartShift, office365TimeZone, timeline.SelectedCalendars.IsNullOrEmpty());
            }

            // Reached when the timeline has neither both EWS settings nor an access token.
            throw new Exception("Unknown timeline type");
        }

        /// <summary>
        /// Office 365 overload: times are interpreted in the mailbox time zone, and each calendar
        /// gets its own group instance that all of its items share.
        /// </summary>
        private static Activity[] GetEvents(Func<Activity> getActivity, Func<Group> getNewGroup, CalendarWithItems[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timezone, bool isDefaultCalendar)
        {
            var events = new List<Activity>();

            // FindSystemTimeZoneById throws TimeZoneNotFoundException if the mailbox time zone id
            // is not known on this machine.
            var timezoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timezone.TimeZone);

            foreach (var calendarItem in calendarItems)
            {
                var group = isDefaultCalendar ? getNewGroup().SetDefaultGroupValues() : getNewGroup().SetGroupValues(calendarItem.CalendarData.Name, calendarItem.CalendarData.Color);
                var items = calendarItem.Items;
                for (int j = 0; j < items.Length; j++)
                {
                    var item = items[j];

                    // An all-day item is kept only when its start equals the shifted from, so
                    // all-day items for other days in the widened window are dropped.
                    if (item.IsAllDay && from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                        continue;

                    // GetTimes is called for all-day items too, but its result is used only for
                    // timed items.
                    var times = CalendarItemService.GetTimes(item, timezoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

                    // A null result drops a timed item.
                    if (!item.IsAllDay && times == null)
                        continue;

                    var activity = getActivity();
                    activity.SourceId = item.Id;
                    // Subject "Sync", location "Room 4" and categories Red, Blue give "Sync (Room
                    // 4) [Red, Blue]". An empty location or no categories leaves that part out.
                    activity.DisplayName = item.Subject + (!string.IsNullOrEmpty(item.Location?.DisplayName) ? $" ({item.Location.DisplayName})" : "") +
                        (item.Categories is not null && item.Categories.Count>0 ? $" [{String.Join(", ",item.Categories)}]":"");
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(item.Subject);
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(item.Subject);
                    // All-day activities take the caller's unshifted from and to, covering the
                    // whole requested range.
                    if (item.IsAllDay)
                    {
                        activity.StartTime = from;
                        activity.EndTime = to;
                    }
                    else
                    {
                        activity.StartTime = times.StartTime;
                        activity.EndTime = times.EndTime;
                    }

                    activity.Group = group;
                    activity.IsActive = false;

                    events.Add(activity);
                }
            }

            return events.ToArray();
        }

        /// <summary>
        /// Every default-calendar group gets the same name, key and SourceId, and the colour
        /// yellow.
        /// </summary>
        private static Group SetDefaultGroupValues(this Group group)
        {
            group.DisplayName = "Default Calendar";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(255, 255, 0);
            group.SourceId = "Default Calendar";
            return group;
        }

        /// <summary>
        /// SourceId is the calendar name, so two calendars with the same name share a group key. A
        /// missing or empty colour (a calendar whose colour was never set) falls back to yellow.
        /// </summary>
        private static Group SetGroupValues(this Group group, string calendarItemName, string calendarItemColor)
        {
            group.DisplayName = calendarItemName;
            group.DisplayKey = group.DisplayName;
            group.Color = (!string.IsNullOrEmpty(calendarItemColor) ? calendarItemColor.ToRgb() : ColorHelper.RgbValuesToColor(255, 255, 0));
            group.SourceId = calendarItemName;

            return group;
        }

        /// <summary>
        /// EWS overload: every item goes into one "Default" group, and times are converted with
        /// ToLocalTime, so they follow this machine's time zone rather than the mailbox's.
        /// </summary>
        private static Activity[] GetEvents(
            Func<Activity> getActivity,
            Func<Group> getNewGroup,
            CalendarItemType[] calendarItems, DateTime from,
            DateTime to, TimeSpan dayStartShift)
        {
            var events = new List<Activity>();

            var group = getNewGroup();
            group.DisplayName = "Default";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(255, 255, 0);
            group.SourceId = "Default";
            for (int i = 0; i < calendarItems.Length; i++)
            {
                var calItem = calendarItems[i];
                // The item start is compared after conversion to local time, so an all-day item
                // survives only if its local start matches the shifted from exactly.
                if (calItem.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != calItem.Start.ToLocalTime())
                    continue;

                // The fetch window is widened by a day on each side, so timed items that do not
                // overlap [from, to] are left out here.
                if (!calItem.IsAllDayEvent && (calItem.Start.ToLocalTime() >= to || calItem.End.ToLocalTime() <= from))
                    continue;

                var activity = getActivity();
                activity.SourceId = calItem.ItemId.Id;
                activity.DisplayName = calItem.Subject + (!String.IsNullOrEmpty(calItem.Location) ? $" ({calItem.Location})" : "")
                    + (calItem.Categories == null || calItem.Categories.Length == 0 ? "" : $" [{String.Join(", ",calItem.Categories)}]");
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(calItem.Subject);
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(calItem.Subject);
                if (calItem.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                }
                else
                {
                    // Clips timed items to [from, to].
                    activity.StartTime = (from > calItem.Start.ToLocalTime()) ? from : calItem.Start.ToLocalTime();
                    // With from at 00:00, an item from 22:00 the day before until 01:00 becomes
                    // 00:00 to 01:00.
                    activity.EndTime = (to < calItem.End.ToLocalTime()) ? to : calItem.End.ToLocalTime();
                }

                activity.Group = group;
                activity.IsActive = false;

                events.Add(activity);
            }

            return events.ToArray();
        }
    }
}

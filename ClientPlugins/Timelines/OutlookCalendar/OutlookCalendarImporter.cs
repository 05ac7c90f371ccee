/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into timeline
 * activities, and lists the folders a user can choose as calendars. GetEvents attaches to or
 * starts Outlook and builds category groups into an OutlookGroups list. For each requested
 * calendar it then restricts the items to the from–to window, walks them with GetFirst/GetNext and
 * clips each kept appointment to that window. GetAllCalendarFolders starts Outlook and lets
 * FillList walk the folder tree recursively. All COM access goes through GetMember, which uses
 * reflection's InvokeMember, and intermediate COM objects are released with
 * Marshal.ReleaseComObject after their loops finish.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns one activity per appointment kept from the calendars, in the order of
        /// outlookCalendars and, within each calendar, by start time. useCategories chooses between
        /// grouping by an appointment's first Outlook category and grouping by subject. getNewGroup
        /// and getNewActivity are called to create every Group and Activity.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Declared outside the try so the finally block can release the application object
            // even when a later COM call throws.
            object app = null;
            try
            {
                try
                {
                    try
                    {
                        // The method first tries to attach to a running Outlook. A
                        // FileNotFoundException whose message contains this code is logged and the
                        // attach is retried once; any other FileNotFoundException propagates
                        // unchanged.
                        app = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException ex)
                    {
                        if (!ex.Message.Contains("80131501"))
                        {
                            throw;
                        }
                        ApplicationLog.WriteError(ex);
                        app = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    ApplicationLog.WriteError(ex);
                    // When attaching throws a COMException, including from the retry above, a new
                    // Outlook instance is created from its ProgID instead.
                    app = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // session is used only for GetFolderFromId; nameSpace serves the categories and
                // the default folder.
                object session = GetMember(app, "Session", BindingFlags.GetProperty);
                object nameSpace = GetMember(app, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");
                List<Activity> result = new List<Activity>();
                OutlookGroups outlookGroups = new OutlookGroups();
                {
                    // Category groups are optional; a COM failure or a category colour with no
                    // mapping (such as None) ends the loop here, and activities without a category
                    // group then fall back to each calendar's default group.
                    try
                    {
                        var outlookCategories = (System.Collections.IEnumerable)GetMember(nameSpace, "Categories", BindingFlags.GetProperty);

                        foreach (var outlookCategory in outlookCategories)
                        {
                            Group group = getNewGroup();
                            group.DisplayName = GetMember(outlookCategory, "DisplayName", BindingFlags.GetProperty).ToString();
                            // SourceId and DisplayKey both equal the category name, and
                            // OutlookGroups.GetGroup matches appointments by DisplayName, so the
                            // name is the lookup key.
                            group.SourceId = group.DisplayName;
                            group.DisplayKey = group.DisplayName;
                            group.Color = OutlookGroups.MapOutlookColorToColor((int) GetMember(outlookCategory, "Color", BindingFlags.GetProperty));

                            outlookGroups.Add(group);
                        }
                        Marshal.ReleaseComObject(outlookCategories);
                    }
                    catch (Exception ex) when (ex is COMException || ex is ArgumentOutOfRangeException)
                    {
                    }
                }

                string filter = $"[Start] < \"{to:g}\" AND [End] > \"{from:g}\"";
                foreach (var outlookCalendar in outlookCalendars)
                {
                    object calendar;
                    // A null id selects the folder returned by GetDefaultFolder; otherwise the id
                    // is resolved with Session.GetFolderFromId.
                    if (outlookCalendar.OutlookCalendarId == null)
                    {
                        calendar = GetMember(nameSpace, "GetDefaultFolder", BindingFlags.InvokeMethod, 9);
                    }
                    else
                    {
                        calendar = GetMember(session, "GetFolderFromId", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
                    }
                    object items = GetMember(calendar, "Items", BindingFlags.GetProperty);
                    // Sort by Start and IncludeRecurrences are both applied before Restrict runs.
                    // Outlook expands recurring appointments into separate occurrences only on a
                    // collection prepared this way.
                    GetMember(items, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
                    GetMember(items, "IncludeRecurrences", BindingFlags.SetProperty, true);

                    // Each calendar gets its own fallback group. SetDefaultGroup replaces the
                    // previous calendar's default in outlookGroups, so category lookups for this
                    // calendar fall back to this group.
                    Group calendarGroup = getNewGroup();
                    {
                        calendarGroup.DisplayName = outlookCalendar.Name;
                        calendarGroup.DisplayKey = calendarGroup.DisplayName;
                        calendarGroup.Color = outlookCalendar.Color;
                        calendarGroup.SourceId = outlookCalendar.OutlookCalendarId;
                    }
                    outlookGroups.SetDefaultGroup(calendarGroup);

                    object restrictedItems = GetMember(items, "Restrict", BindingFlags.InvokeMethod, filter);
                    object appointmentItem = GetMember(restrictedItems, "GetFirst", BindingFlags.InvokeMethod);
                    // Recreated for each calendar, so the same subject in two calendars produces
                    // two separate group objects.
                    Dictionary<string, Group> groups = new Dictionary<string, Group>();
                    while (appointmentItem != null)
                    {
                        DateTime appointmentStart = (DateTime) GetMember(appointmentItem, "Start", BindingFlags.GetProperty);
                        DateTime appointmentEnd = (DateTime) GetMember(appointmentItem, "End", BindingFlags.GetProperty);
                        bool isAllDayEvent = (bool) GetMember(appointmentItem, "AllDayEvent", BindingFlags.GetProperty);
                        // A timed appointment must overlap the window with its boundaries included
                        // and must have positive length, so an appointment whose start equals its
                        // end is dropped. An all-day event is kept only when its converted start
                        // is on or before from's start date under dayStartShift.
                        if ((!isAllDayEvent && appointmentStart <= to && appointmentEnd >= from && appointmentStart < appointmentEnd)
                            || (isAllDayEvent && DateTimeHelper.FromUnshiftedDateTime(appointmentStart) <= from.AsStartDate(dayStartShift)))
                        {
                            var subject = GetMember(appointmentItem, "Subject", BindingFlags.GetProperty).ToString();
                            var location = GetMember(appointmentItem, "Location", BindingFlags.GetProperty).ToString();
                            var body = GetMember(appointmentItem, "Body", BindingFlags.GetProperty).ToString();
                            var organizer = GetMember(appointmentItem, "Organizer", BindingFlags.GetProperty).ToString();
                            var entryId = GetMember(appointmentItem, "EntryID", BindingFlags.GetProperty).ToString();
                            var categories = GetMember(appointmentItem, "Categories", BindingFlags.GetProperty).ToString();

                            Activity activity = getNewActivity();
                            // For example, subject "Standup" with location "Room 2" gives "Standup
                            // (Room 2)"; an empty location gives just "Standup".
                            activity.DisplayName = subject + (string.IsNullOrEmpty(location) ? "" : $" ({location})");
                            activity.SourceId = entryId;

                            if (useCategories)
                            {
                                // The categories value is a comma-separated string, and GetGroup
                                // uses only its first entry.
                                activity.Group = outlookGroups.GetGroup(categories);
                            }
                            else
                            {
                                // Keys are lower-cased, so "Standup" and "standup" share one
                                // group. That group's DisplayName, SourceId and colour come from
                                // whichever spelling appears first.
                                if (!groups.ContainsKey(subject.ToLower()))
                                {
                                    Group group = getNewGroup();
                                    group.DisplayName = subject;
                                    group.DisplayKey = group.DisplayName;
                                    group.Color = RandomColorGenerator.GetRandomColor(subject);
                                    group.SourceId = subject;
                                    groups.Add(subject.ToLower(), group);
                                }
                                activity.Group = groups[subject.ToLower()];
                            }

                            string descriptionText;
                            // Both empty gives ""; organizer only gives "Organizer: X"; both give
                            // the organizer line, a newline, then the body; body only gives the
                            // body.
                            if (string.IsNullOrEmpty(organizer) && string.IsNullOrEmpty(body))
                            {
                                descriptionText = "";
                            }
                            else if (!string.IsNullOrEmpty(organizer))
                            {
                                descriptionText = string.IsNullOrEmpty(body)
                                    ? $"Organizer: {organizer}"
                                    : $"Organizer: {organizer}{Environment.NewLine}{body}";
                            }
                            else
                            {
                                descriptionText = body;
                            }
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(descriptionText);
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(descriptionText);

                            // An all-day event covers the whole requested window and is marked
                            // inactive.
                            if (isAllDayEvent)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // The activity is clipped to the window. For example, an
                                // appointment from 08:00 to 10:00 in a 09:00–17:00 window becomes
                                // 09:00–10:00.
                                activity.StartTime = from > appointmentStart ? from : appointmentStart;
                                activity.EndTime = to < appointmentEnd ? to : appointmentEnd;
                            }

                            result.Add(activity);
                        }
                        // The current item is released before the next one is fetched; GetNext
                        // returns null after the last item, which ends the loop.
                        Marshal.ReleaseComObject(appointmentItem);
                        appointmentItem = GetMember(restrictedItems, "GetNext", BindingFlags.InvokeMethod);
                    }
                    Marshal.ReleaseComObject(restrictedItems);
                    Marshal.ReleaseComObject(items);
                    Marshal.ReleaseComObject(calendar);
                }
                Marshal.ReleaseComObject(nameSpace);
                Marshal.ReleaseComObject(session);

                return result.ToArray();
            }
            finally
            {
                // Runs on both success and exception, so the Outlook application reference is
                // dropped in either case.
                if (app != null)
                    Marshal.ReleaseComObject(app);
            }
        }

        /// <summary>
        /// Always creates an Outlook instance instead of attaching to a running one. It throws
        /// InvalidOperationException when the ProgID is not registered on the machine.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlook = null;

            try
            {
                var outlookClassType = Type.GetTypeFromProgID("Outlook.Application");
                if (outlookClassType == null)
                    throw new InvalidOperationException("Outlook is not installed on this mashine.");

                outlook = Activator.CreateInstance(outlookClassType);
                object mapiNameSpace = GetMember(outlook, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");
                object folders = GetMember(mapiNameSpace, "Folders", BindingFlags.GetProperty);

                var list = new List<OutlookCalendarFolder>();
                // The walk starts at recursion level 0 on the top-level Folders collection with an
                // empty path, so top-level names carry no prefix.
                FillList(list, "", folders, 0);

                Marshal.ReleaseComObject(mapiNameSpace);
                Marshal.ReleaseComObject(folders);

                return list;
            }
            finally
            {
                if (outlook != null)
                    Marshal.ReleaseComObject(outlook);
            }
        }

        /// <summary>
        /// Walks folders depth-first and collects those whose DefaultItemType is 1, using names
        /// joined by " \\ " as paths. Folders of other types are only descended into down to
        /// recursion level 1; calendar folders are always descended into.
        /// </summary>
        private static void FillList(List<OutlookCalendarFolder> list, string parentTreePath, object comObject, int recursionLevel)
        {
            // comObject is a Folders collection, which is walked with GetFirst/GetNext.
            object folder = GetMember(comObject, "GetFirst", BindingFlags.InvokeMethod);

            while (folder != null)
            {
                try
                {
                    object folderTypeValue = GetMember(folder, "DefaultItemType", BindingFlags.GetProperty);

                    object name = GetMember(folder, "Name", BindingFlags.GetProperty);
                    object id = GetMember(folder, "EntryID", BindingFlags.GetProperty);

                    // A value that is not an int makes this cast throw, and the catch below logs
                    // it and skips the folder.
                    int folderType = (int)folderTypeValue;
                    if (folderType == 1)
                    {
                        // For example, folder "Team" under "Calendar" under a top-level folder "A"
                        // is listed as "A \ Calendar \ Team".
                        list.Add(new OutlookCalendarFolder()
                        {
                            Name = string.IsNullOrEmpty(parentTreePath)
                                ? name.ToString()
                                : parentTreePath + " \\ " + name?.ToString(),
                            Id = id.ToString(),
                        });
                    }

                    object folders = GetMember(folder, "Folders", BindingFlags.GetProperty);

                    // Top-level folders are at level 0 and their children at level 1. A
                    // non-matching folder found at level 2 or deeper is not opened.
                    if (folderType == 1 || recursionLevel <= 1)
                    {
                        FillList(list,
                            string.IsNullOrEmpty(parentTreePath)
                                ? name.ToString()
                                : parentTreePath + " \\ " + name?.ToString(),
                            folders,
                            recursionLevel + 1);
                    }

                    Marshal.ReleaseComObject(folders);
                }
                catch (Exception ex)
                {
                    // A failure on one folder is logged and skipped, so the rest of the tree is
                    // still walked.
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    // Releasing and advancing sit in finally so that the loop still moves on after
                    // an exception.
                    Marshal.ReleaseComObject(folder);
                    folder = GetMember(comObject, "GetNext", BindingFlags.InvokeMethod);
                }
            }
        }

        /// <summary>
        /// Calls a property getter, setter or method by name through Type.InvokeMember, passing
        /// param in order. For methods that return nothing, such as Sort, the result is null.
        /// </summary>
        private static object GetMember(object target, string name, BindingFlags invokeType, params object[] param)
        {
            return target.GetType().InvokeMember( name, invokeType, null, target, param );
        }
    }
}

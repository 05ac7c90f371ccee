/*
 * Timeline subclass that keeps its calendar list and category flag in the base Properties
 * dictionary, under keys from StringResources, and fills in defaults on first read.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
public class OutlookCalendarTimeline : Timeline
{
    public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }

    public List<OutlookCalendar> OutlookCalendars
    {
        get
        {
            List<OutlookCalendar> calendars = GetPropertyValueOrDefault<List<OutlookCalendar>>(StringResources.GetString(7762));
            if (calendars == null)
            {
                // When nothing is stored yet, a new empty list goes through the setter, so the
                // default is saved in Properties rather than only returned.
                calendars = OutlookCalendars = new List<OutlookCalendar>();
            }
            return calendars;
        }
        set
        {
            Properties[StringResources.GetString(7762)] = value;
        }
    }

    public bool UseCategories
    {
        get
        {
            bool? useCategories = GetPropertyValueOrDefault<bool?>(StringResources.GetString(7470));
            // A missing value is treated as true and written back, so the setting is stored after
            // the first read.
            if (!useCategories.HasValue)
            {
                UseCategories = true;
                return true;
            }
            return useCategories.Value;
        }
        set
        {
            Properties[StringResources.GetString(7470)] = value;
        }
    }
}
}

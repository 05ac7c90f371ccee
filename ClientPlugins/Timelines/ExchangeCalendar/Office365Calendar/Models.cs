/*
 * Shapes that Microsoft Graph JSON binds to through DataAccessApi's web serializer options, which
 * match camel-case names without regard to case. JsonPropertyName covers the names that differ
 * from the property names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

/// <summary>
/// Pairs a calendar with the items read for it; both values are fixed at construction.
/// </summary>
public class CalendarWithItems
{
    public CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
    {
        CalendarData = calendarData;
        Items = items;
    }

    public Office365CalendarData CalendarData { get; }
    public CalendarItem[] Items { get; }
}

public class Office365CalendarData
{
    public string Id { get; set; }
    public string Name { get; set; }

    /// <summary>
    /// "#RRGGBB", or empty when the calendar has no colour of its own.
    /// </summary>
    [JsonPropertyName("hexColor")]
    public string Color { get; set; }

    /// <summary>
    /// Bound from isDefaultCalendar; false when the field is absent.
    /// </summary>
    [JsonPropertyName("isDefaultCalendar")]
    public bool IsDefault { get; set; }
}

public class CalendarItem
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public CalendarItemLocation Location { get; set; }
    /// <summary>
    /// Null when the JSON has no categories field.
    /// </summary>
    public List<string> Categories { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeTimeZone Start { get; set; }
    public DateTimeTimeZone End { get; set; }
}

public class CalendarItemLocation
{
    public string DisplayName { get; set; }
}

public class DateTimeTimeZone
{
    /// <summary>
    /// A wall-clock time in the zone named by TimeZone. CalendarItemService.GetTimes discards its
    /// Kind and converts it from the mailbox zone.
    /// </summary>
    public DateTime DateTime { get; set; }
    public string TimeZone { get; set; }
}

public class Office365TimeZone
{
    /// <summary>
    /// The timeZone mailbox setting arrives as a bare value property holding the zone name.
    /// </summary>
    [JsonPropertyName("value")]
    public string TimeZone { get; set; }
}

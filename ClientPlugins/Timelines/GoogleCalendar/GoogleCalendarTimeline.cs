/*
 * Describes a timeline whose two settings, a group color and the calendars to show, live in the
 * base class's Properties bag under string keys instead of in fields.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
  public class GoogleCalendarTimeline : Timeline
  {
    public int GroupColor
    {
      get => GetPropertyValueOrDefault<int>("GroupColor");
      // The getter and setter must use the same key string, or a stored color would never be read
      // back.
      set => Properties["GroupColor"] = value;
    }

    public string[] CalendarsToShow
    {
      get => GetPropertyValueOrDefault<string[]>("CalendarsToShow");
      set => Properties["CalendarsToShow"] = value;
    }

    public GoogleCalendarTimeline(
      TimelineType timelineType,
      string typeName,
      string genericTypeName,
      Func<Timeline, string> getDefaultDisplayName)
      : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
  }
}

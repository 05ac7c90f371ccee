/*
 * Holds the type name used as the registry key for the Exchange calendar timeline.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarLoaderPluginConstants
    {
        public const string SourceTypeName = "ManicTime/ExchangeCalendar";
        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
    }
}

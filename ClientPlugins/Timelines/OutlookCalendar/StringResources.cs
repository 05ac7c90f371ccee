using System.Globalization;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// The timeline names its property keys by id; the key is made from the id alone.
    /// </summary>
    internal static class StringResources
    {
        public static string GetString(int id) => "StringResource" + id.ToString(CultureInfo.InvariantCulture);
    }
}

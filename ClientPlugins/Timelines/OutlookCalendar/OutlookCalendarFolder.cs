namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// A calendar folder of the Outlook profile: its path of folder names and its entry id.
    /// </summary>
    public class OutlookCalendarFolder
    {
        public string Name { get; set; }

        public string Id { get; set; }
    }
}

/*
 * Code-behind for the wizard view control; its constructor only loads the layout defined in the
 * XAML through InitializeComponent.
 */
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}

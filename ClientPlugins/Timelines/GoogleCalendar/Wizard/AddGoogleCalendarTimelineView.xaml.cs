/*
 * Code-behind for a wizard view that adds no logic beyond loading its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
  public partial class AddGoogleCalendarTimelineView : ViewControl
  {
    public AddGoogleCalendarTimelineView() => this.InitializeComponent();
  }
}

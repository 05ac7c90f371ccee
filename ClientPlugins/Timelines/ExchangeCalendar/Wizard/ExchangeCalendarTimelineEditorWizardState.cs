using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public class ExchangeCalendarTimelineEditorWizardState : TimelineEditorWizardState
{
    /// <summary>
    /// The key of a timeline's Properties that holds its Exchange Web Services endpoint address.
    /// </summary>
    public const string EWSEndpointSettingName = "EWSEndpoint";
}

using Finkit.ManicTime.Shared.Plugins;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
/// <summary>
/// The source type and timeline type share one string, so code that keys on either name sees the
/// same value.
/// </summary>
[Plugin]
public class OutlookCalendarPlugin
{
    private const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";
    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";
}

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    /// <summary>
    /// Both services are singletons, so one loader and one fetcher instance serve every request
    /// from this container.
    /// </summary>
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
    }
}
}

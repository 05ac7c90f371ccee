/*
 * Registers an Outlook calendar timeline with the host when the plugin is constructed. The
 * timeline type and the two factories go into the timeline registry. The source type, day view
 * loader, add-timeline view model factory and activity fetcher go into the source registry, all
 * keyed by the shared type name. The service configurator registers the loader, fetcher and view
 * model in the container, which is where the constructor gets them.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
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
    /// <summary>
    /// Looked up inside a lambda, so the translator is asked for the name each time the name is
    /// needed, not once at registration.
    /// </summary>
    private const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";
    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    public OutlookCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        OutlookCalendarDayViewLoader loader,
        Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
        OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
    {
        // WithAllowMultipleInstances(true) allows more than one timeline of this type.
        TimelineType timelineType = new TimelineType(
            pluginContext.Spec,
            TimelineTypeName,
            () => translator.GetTranslation(NameTranslationKey)).WithAllowMultipleInstances(true);
        // Each factory call builds a new timeline, whose display name falls back to its type's
        // default display name.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
            () => new OutlookCalendarTimeline(
                timelineType, TimelineTypeName,
                "OutlookCalendarTimeline",
                timeline => timeline.TimelineType.GetDefaultDisplayName()));
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

        // The source type's label uses a different translation key from the timeline type's name.
        sourceTypeRegistry.RegisterSourceType(
            new SourceType(SourceTypeName, () => translator.GetTranslation("OutlookCalendarTimeline"), 0));
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
        // The factory delegate is passed to the registry as it is, so a view model is created only
        // when the delegate is invoked.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddOutlookCalendarSourceTimelineViewModel);
        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);

        timelineTypeRegistry.RegisterTimeline(timelineType);
    }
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
        // Transient, so each resolution gets a new view model rather than a shared one.
        services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
    }
}
}

/*
 * Registers a Google Calendar timeline type and the services it needs with the host. The plugin
 * constructor builds one timeline type and registers these under the same type name: a timeline
 * factory, an entity factory, a source type with a help topic, a day view loader, an add-timeline
 * view-model factory and an activity fetcher. The configurator registers the calendar service,
 * loader, fetcher and importer as singletons and the view model as transient in the dependency
 * container, which supplies the constructor's loader, fetcher and view-model factory.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// Translation key for the timeline type's display name; the translator is called inside a
        /// lambda, so lookup happens whenever the name is requested rather than once at
        /// registration.
        /// </summary>
        private const string PluginName = "ManicTime.Plugin.GoogleCalendar.Name";

        /// <summary>
        /// The source type and timeline type names are identical strings, so code comparing them
        /// cannot tell one from the other.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";

        public GoogleCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // Multiple instances are allowed, so several Google Calendar timelines can exist side
            // by side.
            TimelineType timelineType = new TimelineType(
                pluginContext.Spec,
                TimelineTypeName,
                () => translator.GetTranslation(PluginName)).WithAllowMultipleInstances(true);
            // Every timeline the factory creates shares this single timelineType instance and
            // takes its display name from the type's default.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
                () => new GoogleCalendarTimeline(
                    timelineType, TimelineTypeName,
                    "GoogleCalendarTimeline",
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));
            // Entities of this timeline are created as SingleGroupActivity objects.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

            // The source type's display name comes from a different translation key than the
            // timeline type's.
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(SourceTypeName, () => translator.GetTranslation("GoogleCalendarTimeline"), 0)
                    .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
            // These handlers are keyed by TimelineTypeName; because it equals SourceTypeName,
            // either name finds them.
            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);

            timelineTypeRegistry.RegisterTimeline(timelineType);
        }
    }

    public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // The calendar service is built once here from the plugin content directory, so all
            // resolved consumers share that instance.
            services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
            // The loader, fetcher and importer are singletons, so the importer receives that
            // shared calendar service.
            services.AddSingleton<GoogleCalendarDayViewLoader>();
            services.AddSingleton<GoogleCalendarActivityFetcher>();
            services.AddSingleton<GoogleCalendarImporter>();
            // Transient, so each resolution yields a fresh view model.
            services.AddTransient<AddGoogleCalendarTimelineViewModel>();
        }
    }
}

/*
 * Registers the Exchange calendar timeline with the plugin host when the dependency container
 * constructs this plugin. The constructor builds a TimelineType and registers the following
 * against the same type name: a timeline factory, an entity factory, a source type, a day view
 * loader, an add-timeline view model factory and an activity fetcher. The constructor has no other
 * effect.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string PluginTranslationKeyName = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // The display name is looked up through the translator each time it is requested.
            // Setting multiple instances to true lets the user add more than one calendar
            // timeline.
            TimelineType timelineType = new TimelineType(
                pluginContext.Spec,
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation(PluginTranslationKeyName)).WithAllowMultipleInstances(true);
            // Each new timeline gets a default display name taken from its timeline type.
            timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new ExchangeCalendarTimeline(
                    timelineType, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    "ManicTime.Plugins.AddTimeline.DisplayName.Calendar",
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));
            // Entities of this timeline are created as SingleGroupActivity, so each activity
            // belongs to a single group.
            timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
            
            // The add-timeline entry uses translated name and description texts, a help topic and
            // a 32-pixel icon path.
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation("ManicTime.Plugins.AddTimeline.DisplayName.Calendar"), 0)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                        .WithIcon32Path(@"Timelines/ExchangeCalendar/ExchangeCalendar_32.svg")
                        .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugins.AddTimeline.Description.Calendar")));
            // The loader, the view model factory and the fetcher are looked up by the same key as
            // the timeline type.
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, createAddExchangeCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);

            // The timeline type itself is registered after its factories and source handlers.
            timelineTypeRegistry.RegisterTimeline(timelineType);
        }
    }
}

using Finkit.ManicTime.Plugins.GroupTypes.Activities;
using Finkit.ManicTime.Plugins.TimelineTypes.Activities;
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
        private const string PluginName = "ManicTime.Plugin.GoogleCalendar.Name";

        /// <summary>
        /// The source type and timeline type names are identical strings, so code comparing them
        /// cannot tell one from the other.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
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
        }
    }
}

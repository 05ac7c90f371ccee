/*
 * Builds one jump list retriever and a custom title retriever wired to it from the plugin's
 * assembly and content directories, then registers those exact instances as singletons.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator : ManicTime.IServiceConfigurator
{
    readonly PluginContext _pluginContext;

    public CustomTitlePluginServiceConfigurator(
        PluginContext pluginContext
    )
    {
        _pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
        var customTitleRetreiver = new CustomTitleRetreiver(this._pluginContext.AssemblyDir, this._pluginContext.ContentDir, jumpListRecentFileRetriever);

        // Registering the same object under IDocumentRetreiver and its own type makes both lookups
        // return one instance, which the plugin later disposes.
        services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
        services.AddSingleton(customTitleRetreiver);
        services.AddSingleton(jumpListRecentFileRetriever);
    }
}

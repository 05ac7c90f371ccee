/*
 * Builds the host side of the plug-in system for the example program. It registers host services,
 * lets each plug-in assembly's IServiceConfigurator types add their own, builds one
 * ServiceProvider, and then constructs every [Plugin] class with arguments taken from the
 * container or from that assembly's PluginContext. The order matters: configurators must run on
 * the still-open ServiceCollection before BuildServiceProvider, and plug-ins can be created only
 * afterwards, because their parameters resolve from Services. The public methods then work through
 * the shared TimelineRegistry and the container: a timeline is built from JSON, handed to the
 * loader or fetcher registered for its type name, and windows are passed to the document
 * retrievers in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.CustomTitle;

namespace Example;

/// <summary>
/// Does the host program's part: creates its services, runs each plug-in's service configurator,
/// creates each [Plugin] class from the container, and calls what the host calls.
/// </summary>
public class PluginHost
{
    /// <summary>
    /// These are the only assemblies scanned for configurators and [Plugin] classes, so a plug-in
    /// in any other assembly is never loaded.
    /// </summary>
    public static readonly Assembly[] PluginAssemblies =
    [
        typeof(ExchangeCalendarPlugin).Assembly,
        typeof(GoogleCalendarPlugin).Assembly,
        typeof(OutlookCalendarPlugin).Assembly,
        typeof(CustomTitlePlugin).Assembly
    ];

    public PluginHost(GlobalAppSettings settings)
    {
        Settings = settings;
        var services = new ServiceCollection();
        services.AddSingleton(settings);
        // The single Registry instance is registered under its own type and under four interfaces.
        // Every plug-in that resolves any of them therefore gets the same object that ListTypes,
        // CreateTimeline, LoadDayView and Fetch read.
        services.AddSingleton(Registry);
        services.AddSingleton<ITimelineTypeRegistry>(Registry);
        services.AddSingleton<ISourceTypeRegistry>(Registry);
        services.AddSingleton<ITimelineFactory>(Registry);
        services.AddSingleton<ITimelineEntityFactory>(Registry);
        services.AddSingleton<ITranslator>(Translation.Current);
        services.AddSingleton<IPE, Base64PE>();
        services.AddSingleton<TimelinesMessageClient>();

        var dataDir = settings.GetSnapshot().DataDir();
        // Each assembly gets one PluginContext holding its name, the folder it was loaded from,
        // and a data folder of its own at DataDir/Plugins/<assembly name>.
        var contexts = PluginAssemblies.ToDictionary(assembly => assembly, assembly => new PluginContext(
            assembly.GetName().Name, Path.GetDirectoryName(assembly.Location), Path.Combine(dataDir, "Plugins", assembly.GetName().Name)));
        foreach (var (assembly, context) in contexts)
        {
            foreach (var type in LoadableTypes(assembly).Where(type => typeof(IServiceConfigurator).IsAssignableFrom(type)))
            {
                // A configurator whose constructor takes a PluginContext gets its own assembly's
                // context. Otherwise the parameterless constructor is used, and Activator throws
                // MissingMethodException if there is none.
                var configurator = type.GetConstructor([typeof(PluginContext)]) is null ? Activator.CreateInstance(type) : Activator.CreateInstance(type, context);
                ((IServiceConfigurator)configurator).ConfigureServices(services);
            }
        }

        // Nothing can be added to the container after this, so every configurator has to have run
        // already.
        Services = services.BuildServiceProvider();
        foreach (var (assembly, context) in contexts)
        {
            foreach (var type in LoadableTypes(assembly).Where(type => type.GetCustomAttribute<PluginAttribute>() != null))
            {
                // Single throws if a [Plugin] class has no public constructor or has more than
                // one, because the host would not know which one to call.
                var constructor = type.GetConstructors().Single();
                Plugins.Add(constructor.Invoke(constructor.GetParameters().Select(parameter => ResolveParameter(parameter.ParameterType, context)).ToArray()));
            }
        }
    }

    public GlobalAppSettings Settings { get; }
    public TimelineRegistry Registry { get; } = new TimelineRegistry();
    public ServiceProvider Services { get; }
    public List<object> Plugins { get; } = new List<object>();

    /// <summary>
    /// Where WPF is missing (not on Windows), the views cannot be loaded; the other types can.
    /// </summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            // Types that failed to load appear as null entries in exception.Types. Dropping them
            // lets the rest of the assembly still be scanned.
            return exception.Types.Where(type => type != null);
        }
    }

    /// <summary>
    /// A plug-in's Func&lt;T&gt; parameter creates a T from the container at each call.
    /// </summary>
    private object ResolveParameter(Type type, PluginContext context)
    {
        if (type == typeof(PluginContext))
            return context;
        // T is known only at run time, so the generic CreateFactory is closed over it by
        // reflection and invoked to get a Func<T>. Each call of that Func resolves again, which
        // means a transient service yields a new instance every time.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
            return GetType().GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(this, null);
        // Any other parameter type must be registered. Otherwise GetRequiredService throws
        // InvalidOperationException and the host constructor fails.
        return Services.GetRequiredService(type);
    }

    private Func<T> CreateFactory<T>() => () => Services.GetRequiredService<T>();

    public IEnumerable<string> ListTypes()
    {
        // The indexers throw KeyNotFoundException if a timeline type has no loader, fetcher or
        // wizard factory. The wizard factory is actually invoked, so a wizard page gets created
        // just to read its type name.
        foreach (var timelineType in Registry.TimelineTypes.Values)
            yield return $"timeline type {timelineType.TypeName}: {timelineType.GetDefaultDisplayName()}" +
                         $", loader {Registry.DayViewLoaders[timelineType.TypeName].GetType().Name}" +
                         $", fetcher {Registry.ActivityFetchers[timelineType.TypeName].GetType().Name}" +
                         $", wizard page {Registry.AddTimelineViewModelFactories[timelineType.TypeName]().GetType().Name}";
        foreach (var sourceType in Registry.SourceTypes.Values)
            yield return $"source type {sourceType.Name}: {sourceType.DisplayName}";
        foreach (var retriever in GetDocumentRetrievers())
            yield return $"document retriever {retriever.GetType().Name}";
    }

    /// <summary>
    /// A timeline from its saved settings: {"TimelineType": ..., "TimelineKey": ..., "Properties": {...}}.
    /// Text properties are kept as strings, others as JSON that the timeline reads as the type it asks for.
    /// </summary>
    public Timeline CreateTimeline(string json)
    {
        // Invalid JSON throws here. GetProperty throws KeyNotFoundException if TimelineType or
        // Properties is missing, while TimelineKey and DisplayName may be left out.
        var settings = JsonDocument.Parse(json).RootElement;
        var typeName = settings.GetProperty("TimelineType").GetString();
        var timeline = Registry.Create(typeName, typeName);
        if (settings.TryGetProperty("TimelineKey", out var key))
            timeline.TimelineKey = key.GetString();
        if (settings.TryGetProperty("DisplayName", out var displayName))
            timeline.DisplayName = displayName.GetString();
        foreach (var property in settings.GetProperty("Properties").EnumerateObject())
            timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.Clone();
        return timeline;
    }

    /// <summary>
    /// The day view of one timeline for one (shifted) day: its activities, or the error its loader
    /// reported.
    /// </summary>
    public (Activity[] Activities, Exception Error) LoadDayView(Timeline timeline, DateTime day)
    {
        // The time of day in the argument is dropped. With a DayStartShift of 06:00, the loaded
        // range runs from 06:00 on the given day to 06:00 on the next day.
        var from = day.Date + Settings.GetSnapshot().GetDayStartShift();
        var result = new TaskCompletionSource<(Activity[], Exception)>();
        // The loader receives a one-entry map from the timeline to its Timestamp and reports
        // through a callback. TrySetResult keeps only the first report if the callback fires more
        // than once, and Activities is null when the results do not include this timeline.
        Registry.DayViewLoaders[timeline.TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp }, from, from.AddDays(1),
            (results, error) => result.TrySetResult((results.GetValueOrDefault(timeline)?.Activities, error)));
        // This blocks until the loader calls back, so a loader that never calls back hangs here.
        return result.Task.Result;
    }

    public Activity[] Fetch(Timeline timeline, DateTime firstDay, DateTime lastDay) =>
        Registry.ActivityFetchers[timeline.TypeName].Enumerate(timeline, DayNumber(firstDay), DayNumber(lastDay), "", DefaultNodeBehavior.Include).ToArray();

    /// <summary>
    /// A day number counts whole days since DateTime.MinValue, the same numbering IActivityFetcher
    /// uses. For example, the day ten days after MinValue gives 10, and any time of day is ignored.
    /// </summary>
    private static int DayNumber(DateTime day) => (int)(day.Date - DateTime.MinValue).TotalDays;

    /// <summary>
    /// Asks the document retrievers in their call order, as the tracker does, for a window.
    /// </summary>
    public DocumentInfo GetDocument(ApplicationInfo application) =>
        GetDocumentRetrievers().Select(retriever => retriever.GetDocument(application)).FirstOrDefault(document => document != null);

    /// <summary>
    /// A retriever without DocumentRetreiverAttribute counts as CallOrder 0. OrderBy is stable, so
    /// retrievers with the same CallOrder keep their registration order. Because the Select in
    /// GetDocument is lazy, retrievers after the first one that returns a document are never asked.
    /// </summary>
    private IEnumerable<IDocumentRetreiver> GetDocumentRetrievers() =>
        Services.GetServices<IDocumentRetreiver>().OrderBy(retriever => retriever.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);
}

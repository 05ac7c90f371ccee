// Stand-in for the host program: its timeline, activity and registry types, with only the members
// the plug-ins call. Registered timelines, source types, loaders and fetchers are kept by type name
// so the host's part (the example) can look them up.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> getDisplayName;

        public TimelineType(object pluginSpec, string typeName, Func<string> getDisplayName)
        {
            PluginSpec = pluginSpec;
            TypeName = typeName;
            this.getDisplayName = getDisplayName;
        }

        public object PluginSpec { get; }
        public string TypeName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string TimelineKey { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }

        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName(this);
            set => displayName = value;
        }

        /// <summary>
        /// Settings as the host stores them; a value read back from a saved timeline is JSON until
        /// it is asked for as a type.
        /// </summary>
        public ConcurrentDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        public T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value))
                return default;
            return value is JsonElement json ? json.Deserialize<T>() : (T)value;
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline);
        void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity);
        void RegisterTimeline(TimelineType timelineType);
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public Group Group { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public int GroupId { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceTypeName);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SourceType
    {
        private readonly Func<string> getDisplayName;

        public SourceType(string name, Func<string> getDisplayName, int order)
        {
            Name = name;
            this.getDisplayName = getDisplayName;
            Order = order;
        }

        public string Name { get; }
        public int Order { get; }
        public string DisplayName => getDisplayName();
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader);
        void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<object> createViewModel);
        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher activityFetcher);
    }

    /// <summary>
    /// One registry serves as the timeline type and source type registries and as the factories
    /// that create timelines and their entities through what was registered.
    /// </summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private int lastGroupId;

        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Func<Activity>> EntityFactories { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline) => TimelineFactories[timelineTypeName] = createTimeline;
        public void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity) => EntityFactories[timelineTypeName] = createActivity;
        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;
        public void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<object> createViewModel) => AddTimelineViewModelFactories[timelineTypeName] = createViewModel;
        public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher activityFetcher) => ActivityFetchers[timelineTypeName] = activityFetcher;

        public Timeline Create(string timelineTypeName, string sourceTypeName)
        {
            var timeline = TimelineFactories[timelineTypeName]();
            timeline.SourceTypeName = sourceTypeName;
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : class
        {
            if (typeof(T) == typeof(Group))
                return (T)(object)new Group { GroupId = Interlocked.Increment(ref lastGroupId) };
            return (T)(object)EntityFactories[timeline.TypeName]();
        }
    }
}

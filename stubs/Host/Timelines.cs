// Stand-in for the host program: timelines, their entities, the registries plug-ins fill and the
// factories the host builds from them.
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        public TimelineType(PluginSpec spec, string typeName, Func<string> getDefaultDisplayName)
        {
            TypeName = typeName;
            GetDefaultDisplayName = getDefaultDisplayName;
        }

        public string TypeName { get; }
        public Func<string> GetDefaultDisplayName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }
    }

    /// <summary>A timeline: its own values are kept in the Properties bag.</summary>
    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;
        private string _displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string TimelineKey { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }
        public Dictionary<string, object> Properties { get; } = new();

        public string DisplayName
        {
            get => _displayName ?? _getDefaultDisplayName(this);
            set => _displayName = value;
        }

        public T GetPropertyValueOrDefault<T>(string key) =>
            Properties.TryGetValue(key, out var value) && value is T typed ? typed : default;
    }
}

namespace Finkit.ManicTime.Plugins
{
    /// <summary>Makes the groups and activities of a timeline.</summary>
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timelines.Timeline timeline) where T : class;
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public long GroupId { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public Group Group { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>An activity that belongs to one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    using Finkit.ManicTime.Shared.ManicTimeGrammar;

    /// <summary>Lists a timeline's activities for a range of day numbers.</summary>
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    using Finkit.ManicTime.Plugins.Folders;

    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
        }

        public Activity[] Activities { get; }
    }

    /// <summary>Loads the day view of timelines and answers through onLoadComplete.</summary>
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int priority)
        {
            Name = name;
        }

        public string Name { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string path)
        {
            Icon32Path = path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription) => this;
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline);
        void RegisterTimelineEntityFactory(string typeName, Func<Activity> createActivity);
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterActivityFetcher(string typeName, IActivityFetcher fetcher);
        void RegisterDayViewLoader(string typeName, IDayViewLoader loader);
        void RegisterAddTimelineViewModelFactory(string typeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders
{
    using Finkit.ManicTime.Client.ActivityTimelines;
    using Finkit.ManicTime.Plugins;

    /// <summary>What the plug-ins registered, per type name, and the factories the host makes of it.</summary>
    public class PluginRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private long _lastGroupId;

        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Func<Activity>> EntityFactories { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes.Add(timelineType.TypeName, timelineType);
        public void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline) => TimelineFactories.Add(typeName, createTimeline);
        public void RegisterTimelineEntityFactory(string typeName, Func<Activity> createActivity) => EntityFactories.Add(typeName, createActivity);
        public void RegisterSourceType(SourceType sourceType) => SourceTypes.Add(sourceType.Name, sourceType);
        public void RegisterActivityFetcher(string typeName, IActivityFetcher fetcher) => ActivityFetchers.Add(typeName, fetcher);
        public void RegisterDayViewLoader(string typeName, IDayViewLoader loader) => DayViewLoaders.Add(typeName, loader);
        public void RegisterAddTimelineViewModelFactory(string typeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) =>
            AddTimelineViewModelFactories.Add(typeName, createViewModel);

        /// <summary>A new timeline of a registered type, with its display name and source type set.</summary>
        public Timeline Create(string typeName, string displayName)
        {
            if (!TimelineFactories.TryGetValue(typeName, out var createTimeline))
                throw new ArgumentException($"No timeline type \"{typeName}\" is registered.", nameof(typeName));
            var timeline = createTimeline();
            timeline.DisplayName = displayName;
            timeline.SourceTypeName = typeName;
            timeline.TimelineKey ??= Guid.NewGuid().ToString();
            return timeline;
        }

        /// <summary>Groups get a new id; activities come from the timeline type's entity factory.</summary>
        public T Create<T>(Timeline timeline) where T : class
        {
            if (typeof(T) == typeof(Group))
                return (T)(object)new Group { GroupId = Interlocked.Increment(ref _lastGroupId), DisplayName = timeline.DisplayName };
            if (typeof(T) == typeof(Activity))
                return (T)(object)(EntityFactories.TryGetValue(timeline.TypeName, out var createActivity) ? createActivity() : new Activity());
            throw new NotSupportedException($"Timeline entities of type {typeof(T).Name} are not made here.");
        }
    }
}

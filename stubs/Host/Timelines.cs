/*
 * Stand-in for the desktop client's timeline API, as the calendar timeline plug-ins call it:
 * timelines with their property bag, timeline types and source types, activities, groups and
 * folders, the registries that keep what plug-ins register, the entity factory, the day-view
 * loader and activity fetcher contracts, and small client helpers. Plain working behaviour, no UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Properties;
using Shared.Storage.Descriptor;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        readonly Func<string> _getDisplayName;

        public TimelineType(string pluginName, string typeName, Func<string> getDisplayName)
        {
            PluginName = pluginName;
            TypeName = typeName;
            _getDisplayName = getDisplayName;
        }

        public string PluginName { get; }
        public string TypeName { get; }
        public bool IsReadOnly { get; private set; }

        public bool IsPreferred { get; private set; }

        public TimelineType SetReadOnly(bool isReadOnly)
        {
            IsReadOnly = isReadOnly;
            return this;
        }

        public TimelineType WithIsPreferred(bool isPreferred)
        {
            IsPreferred = isPreferred;
            return this;
        }

        public string GetDisplayName() => _getDisplayName();
    }

    public class Timeline : CredentialsDescriptor
    {
        readonly Func<Timeline, string> _getDefaultDisplayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TimelineTypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TimelineTypeName { get; set; }
        public string GenericTypeName { get; }
        public string Name { get; set; }
        public string Description { get; set; }
        public TimeSpan TimeZone { get; set; }
        public TimeSpan DataUpdateInterval { get; set; }
        /// <summary>When the host last stored the timeline.</summary>
        public DateTime UpdateDate { get; set; }
        public TimelineSource Source { get; } = new TimelineSource();
        public TimelineSettings Settings { get; } = new TimelineSettings();

        public string DisplayName => string.IsNullOrEmpty(Name) ? _getDefaultDisplayName(this) : Name;

        protected T GetPropertyValueOrDefault<T>(string key) => Settings.GetValue(key) is T value ? value : default(T);
    }

    /// <summary>Where a timeline's data comes from; its key is unique to the timeline.</summary>
    public class TimelineSource
    {
        public string Key { get; } = Guid.NewGuid().ToString("N");
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimelineType(TimelineType timelineType);
        void RegisterTimelineFactory(string typeName, Func<Timeline> factory);
        void RegisterTimelineEntityFactory(string typeName, Func<object> factory);
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
        public int TextColor { get; set; }
        public string ImportedId { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsOngoing { get; set; }
        public bool IsTimeVisible { get; set; } = true;
        public string ImportedId { get; set; }
        public Group Group { get; private set; }

        public void SetGroup(Group group) => Group = group;

        public override string ToString() =>
            $"{StartTime:yyyy-MM-dd HH:mm} - {EndTime:yyyy-MM-dd HH:mm}  {Name}  [group: {Group?.DisplayName}, color: #{Group?.Color:X8}]" +
            (string.IsNullOrEmpty(Description) ? "" : "  " + Description);
    }

    /// <summary>An activity of a timeline whose activities all start in one group.</summary>
    public class SingleGroupActivity : Activity
    {
        public SingleGroupActivity(Group group = null) => SetGroup(group);
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }

    public static class DateTimeHelper
    {
        /// <summary>Days are numbered from 1 January of year 1.</summary>
        public static DateTime FromDayNumber(int day) => DateTime.MinValue.AddDays(day);

        public static int ToDayNumber(DateTime date) => (int)(date.Date - DateTime.MinValue).TotalDays;
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    using Finkit.ManicTime.Plugins.Folders;

    public class DayViewLoadResult
    {
        public DayViewLoadResult(IEnumerable<Activity> activities, Folder[] folders, object timestamp)
        {
            Activities = activities.ToArray();
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int order = 0)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            Order = order;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public int Order { get; }
        public string HelpWebTopic { get; private set; }
        public string ButtonTitle { get; private set; }
        public string Icon { get; private set; }
        public string HelpUrl { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType AddHelpWebTopic(string topic) { HelpWebTopic = topic; return this; }
        public SourceType AddButtonTitle(string title) { ButtonTitle = title; return this; }
        public SourceType AddDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
        public SourceType WithIcon(string icon) { Icon = icon; return this; }
        public SourceType OnlineHelp(string topic, string url) { HelpWebTopic = topic; HelpUrl = url; return this; }
    }

    /// <summary>A source type offered when the application is set up, with the text of its choice.</summary>
    public class ApplicationSetup
    {
        public ApplicationSetup(SourceType sourceType, Func<string> getTitle)
        {
            SourceType = sourceType;
            GetTitle = getTitle;
        }

        public SourceType SourceType { get; }
        public Func<string> GetTitle { get; }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(string typeName, IDayViewLoader dayViewLoader);
        void RegisterSourceType(SourceType sourceType);
        void RegisterSourceType(SourceType sourceType, IDayViewLoader dayViewLoader);
        void RegisterApplicationSetup(ApplicationSetup applicationSetup);
        void RegisterSourceEditor(string typeName, Func<object> createEditor);
        void RegisterActivityFetcher(string typeName, IActivityFetcher activityFetcher);
    }
}

namespace Shared.Storage.Descriptor
{
    /// <summary>Named values stored with an entity that hold its credentials.</summary>
    public class CredentialsDescriptor
    {
        public Dictionary<string, object> Descriptor { get; } = new Dictionary<string, object>();
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>The client's messages to its timeline store: an update stores the timeline and stamps it.</summary>
    public class TimelinesMessageClient
    {
        public Task<Timeline> UpdateTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.UpdateDate = DateTime.Now;
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Shared.Properties
{
    /// <summary>The timeline's stored properties, by name.</summary>
    public class TimelineSettings
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void SetValue(string key, object value) => _values[key] = value;

        public object GetValue(string key) => _values.TryGetValue(key, out var value) ? value : null;
    }
}

namespace Finkit.ManicTime.Utils
{
    public static class GroupExtensions
    {
        /// <summary>Black on a light group colour, white on a dark one.</summary>
        public static int GetTextColor(this Group group)
        {
            var brightness = (299 * ((group.Color >> 16) & 0xFF) + 587 * ((group.Color >> 8) & 0xFF) + 114 * (group.Color & 0xFF)) / 1000;
            return brightness >= 128 ? unchecked((int)0xFF000000) : unchecked((int)0xFFFFFFFF);
        }
    }
}

namespace Finkit.ManicTime.Client
{
    using Finkit.ManicTime.Client.ActivityTimelines;
    using Finkit.ManicTime.Client.Views;
    using Finkit.ManicTime.Plugins;

    /// <summary>
    /// Keeps what the plug-ins register: timeline types and their timeline and entity factories,
    /// source types with their day-view loaders, editors and activity fetchers.
    /// </summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new Dictionary<string, TimelineType>();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new Dictionary<string, Func<Timeline>>();
        public Dictionary<string, Func<object>> EntityFactories { get; } = new Dictionary<string, Func<object>>();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new Dictionary<string, IDayViewLoader>();
        public Dictionary<string, SourceType> SourceTypes { get; } = new Dictionary<string, SourceType>();
        public Dictionary<string, Func<object>> SourceEditors { get; } = new Dictionary<string, Func<object>>();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new Dictionary<string, IActivityFetcher>();
        public List<ApplicationSetup> ApplicationSetups { get; } = new List<ApplicationSetup>();

        public void RegisterTimelineType(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;
        public void RegisterTimelineFactory(string typeName, Func<Timeline> factory) => TimelineFactories[typeName] = factory;
        public void RegisterTimelineEntityFactory(string typeName, Func<object> factory) => EntityFactories[typeName] = factory;
        public void RegisterSourceType(string typeName, IDayViewLoader dayViewLoader) => DayViewLoaders[typeName] = dayViewLoader;
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterApplicationSetup(ApplicationSetup applicationSetup) => ApplicationSetups.Add(applicationSetup);

        public void RegisterSourceType(SourceType sourceType, IDayViewLoader dayViewLoader)
        {
            RegisterSourceType(sourceType);
            RegisterSourceType(sourceType.Name, dayViewLoader);
        }
        public void RegisterSourceEditor(string typeName, Func<object> createEditor) => SourceEditors[typeName] = createEditor;
        public void RegisterActivityFetcher(string typeName, IActivityFetcher activityFetcher) => ActivityFetchers[typeName] = activityFetcher;

        /// <summary>
        /// A new timeline from the factory registered for the type name, else from the one whose
        /// timelines have the generic type name.
        /// </summary>
        public Timeline CreateTimeline(string typeName, string genericTypeName) =>
            TimelineFactories.TryGetValue(typeName, out var factory)
                ? factory()
                : TimelineFactories.Values.Select(f => f()).First(t => t.GenericTypeName == genericTypeName);

        /// <summary>Activities come from the timeline type's entity factory; groups are plain.</summary>
        public T Create<T>(Timeline timeline) where T : class
        {
            if (typeof(T) == typeof(Group))
                return new Group() as T;
            return EntityFactories.TryGetValue(timeline.TimelineTypeName, out var factory) ? factory() as T : Activator.CreateInstance<T>();
        }
    }
}

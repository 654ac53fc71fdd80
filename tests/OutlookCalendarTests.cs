/*
 * Tests for the Outlook calendar timeline plugin, loaded into a host in a temporary folder. They
 * check what the plugin registers and that a day view loaded without the automation it needs fails
 * with NotImplementedException. They also check how OutlookGroups maps colour indexes to colours
 * and turns a category string into a group, falling back to a default group.
 */
using System;
using System.Drawing;
using System.Linq;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using HostRunner;
using Xunit;

namespace Tests
{
    public class OutlookCalendarTests : IDisposable
    {
        readonly TestFolder _folder = new TestFolder();
        readonly Host _host;

        public OutlookCalendarTests()
        {
            _host = new Host(typeof(OutlookCalendarLoaderPlugin).Assembly.Location, _folder.Path);
            _host.LoadPlugins();
        }

        public void Dispose() => _folder.Dispose();

        /// <summary>
        /// Here the registry key is the timeline type name, not a source type name.
        /// </summary>
        const string TypeName = OutlookCalendarLoaderPlugin.TimelineTypeName;

        [Fact]
        public void Registration_gives_timeline_type_factories_source_type_editor_and_fetcher()
        {
            var registry = _host.Timelines;
            Assert.True(registry.TimelineTypes[TypeName].IsReadOnly);
            Assert.Equal(4, registry.SourceTypes[TypeName].Order);
            Assert.IsType<OutlookCalendarDayViewLoader>(registry.DayViewLoaders[TypeName]);
            Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[TypeName]);
            // Activities that the registry creates for this timeline type are single-group
            // activities.
            Assert.IsType<SingleGroupActivity>(registry.Create<Activity>(registry.CreateTimeline(TypeName, null)));
            Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(registry.SourceEditors[TypeName]());
        }

        [Fact]
        public void Day_view_without_outlook_automation_reports_it_through_the_callback()
        {
            var timeline = _host.Timelines.CreateTimeline(TypeName, null);
            var error = Record.Exception(() => _host.LoadDayView(TypeName, timeline, new DateTime(2026, 12, 1), new DateTime(2026, 12, 2)));
            // Record.Exception catches whatever LoadDayView passes on, and its exact type must be
            // NotImplementedException.
            Assert.IsType<NotImplementedException>(error);
        }

        [Fact]
        public void Groups_map_colours_and_find_the_first_category_or_the_default()
        {
            // Colour indexes 0 to 25 are mapped, and 26 is out of range.
            Assert.Equal(Color.FromArgb(163, 163, 163).ToArgb(), OutlookGroups.MapOutlookColorToColor(0));
            Assert.Equal(Color.FromArgb(81, 196, 110).ToArgb(), OutlookGroups.MapOutlookColorToColor(25));
            Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));

            var groups = new OutlookGroups { new Group { DisplayName = "Red" }, new Group { DisplayName = "Blue" } };
            // Until a default group is set, an unmatched name throws a plain Exception, which
            // Assert.Throws requires exactly.
            Assert.Throws<Exception>(() => groups.GetGroup("Red"));

            var calendar = new Group { DisplayName = "Calendar" };
            groups.SetDefaultGroup(calendar);
            // The category string is split on ';' and trimmed, and the first category that matches
            // a group wins, here Blue.
            Assert.Same(groups[1], groups.GetGroup(" Blue ; Red"));
            Assert.Same(calendar, groups.GetGroup(""));
            // An empty or unknown category falls back to the default group.
            Assert.Same(calendar, groups.GetGroup("Green"));

            var other = new Group { DisplayName = "Other" };
            groups.SetDefaultGroup(other);
            // Setting a new default removes the previous default from the collection.
            Assert.DoesNotContain(calendar, groups);
            Assert.Same(other, groups.GetGroup(null));
        }
    }
}

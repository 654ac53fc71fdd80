/*
 * Turns Outlook calendar events into timeline activities and groups. OutlookGroups holds the
 * groups built from categories and picks one for an event from its first category, with a default
 * group as the fallback. OutlookColors hashes a category name to a palette index. The activity
 * fetcher and the day view loader both read a timeline's calendars and category setting and pass
 * them, with factories for new groups and activities, to OutlookCalendarImporter.GetEvents; the
 * fetcher does this one day at a time, and the loader does it once per timeline over the requested
 * time range.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarFolder
    {
        public string Name { get; set; }

        public string Id { get; set; }
    }

    /// <summary>
    /// Group list in which at most one entry at a time is tracked as the default; GetGroup needs
    /// SetDefaultGroup to have been called first.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        private Group _defaultGroup;

        public Group DefaultGroup => _defaultGroup;

        /// <summary>
        /// Only the previous default is removed, so passing the same group again leaves it in the
        /// list once. A null argument is added to the list as well.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (Contains(_defaultGroup))
                Remove(_defaultGroup);

            _defaultGroup = defaultGroup;
            Add(_defaultGroup);
        }

        /// <summary>
        /// Converts a palette index from 0 to 25 to a packed ARGB int, using a fixed RGB triple for
        /// each index; any other value throws ArgumentOutOfRangeException.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0:
                    return Color.FromArgb(163, 163, 163).ToArgb();
                case 1:
                    return Color.FromArgb(208, 180, 255).ToArgb();
                case 2:
                    return Color.FromArgb(164, 191, 255).ToArgb();
                case 3:
                    return Color.FromArgb(163, 225, 238).ToArgb();
                case 4:
                    return Color.FromArgb(169, 223, 197).ToArgb();
                case 5:
                    return Color.FromArgb(255, 236, 145).ToArgb();
                case 6:
                    return Color.FromArgb(255, 194, 127).ToArgb();
                case 7:
                    return Color.FromArgb(255, 196, 196).ToArgb();
                case 8:
                    return Color.FromArgb(255, 148, 127).ToArgb();
                case 9:
                    return Color.FromArgb(255, 180, 49).ToArgb();
                case 10:
                    return Color.FromArgb(158, 255, 127).ToArgb();
                case 11:
                    return Color.FromArgb(158, 225, 194).ToArgb();
                case 12:
                    return Color.FromArgb(110, 110, 110).ToArgb();
                case 13:
                    return Color.FromArgb(75, 75, 75).ToArgb();
                case 14:
                    return Color.FromArgb(40, 40, 40).ToArgb();
                case 15:
                    return Color.FromArgb(10, 10, 10).ToArgb();
                case 16:
                    return Color.FromArgb(131, 156, 223).ToArgb();
                case 17:
                    return Color.FromArgb(49, 88, 169).ToArgb();
                case 18:
                    return Color.FromArgb(133, 183, 255).ToArgb();
                case 19:
                    return Color.FromArgb(49, 156, 0).ToArgb();
                case 20:
                    return Color.FromArgb(49, 238, 255).ToArgb();
                case 21:
                    return Color.FromArgb(51, 195, 174).ToArgb();
                case 22:
                    return Color.FromArgb(51, 225, 167).ToArgb();
                case 23:
                    return Color.FromArgb(49, 255, 131).ToArgb();
                case 24:
                    return Color.FromArgb(81, 225, 81).ToArgb();
                case 25:
                    return Color.FromArgb(81, 196, 110).ToArgb();
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        /// <summary>
        /// Chooses a group by the first entry of a semicolon-separated category string, for example
        /// "Work; Personal" gives "Work". The match against DisplayName is exact and
        /// case-sensitive. An empty or null string, or a name with no matching group, returns the
        /// default group.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (_defaultGroup == null)
                throw new Exception("DefaultGroup is not set");

            if (String.IsNullOrEmpty(categories))
                return _defaultGroup;

            // Split always returns at least one element, so First cannot fail here; the Trim
            // removes the space left after a separator.
            var firstCategoryName = categories.Split(';').First().Trim();
            return this.FirstOrDefault(g => g.DisplayName == firstCategoryName)
                        ?? _defaultGroup;
        }
    }

    public static class OutlookColors
    {
        /// <summary>One of the Outlook colours, always the same for the same name whatever its case.</summary>
        public static int FromName(string name) =>
            OutlookGroups.MapOutlookColorToColor(name.ToLowerInvariant().Sum(c => (int)c) % 26);
    }

    /// <summary>
    /// Supplies a timeline's activities for a range of day numbers by asking the importer for one
    /// day at a time.
    /// </summary>
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory)
        {
            _timelineEntityFactory = timelineEntityFactory;
        }

        /// <summary>
        /// A lazy iterator, so no calendar is read until the caller enumerates it. Days run from
        /// endDate down to startDate inclusive, newest first, and if endDate is less than startDate
        /// it yields nothing.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            for (var day = endDate; day >= startDate; day--)
            {
                // The cast runs only once enumeration reaches the first day, so a timeline of
                // another type fails at that point with InvalidCastException rather than when
                // Enumerate is called.
                var calendarTimeline = (OutlookCalendarTimeline)timeline;

                var outlookCalendars = calendarTimeline.OutlookCalendars;
                var useCategories = calendarTimeline.UseCategories;

                // Each day covers the span from its own start to the start of the next day number.
                var activities = OutlookCalendarImporter.GetEvents(
                                                                                                    outlookCalendars,
                                                                                                    useCategories,
                                                                                                    () => _timelineEntityFactory.Create<Group>(calendarTimeline),
                                                                                                    () => _timelineEntityFactory.Create<Activity>(calendarTimeline),
                                                                                                    DateTimeHelper.FromDayNumber(day),
                                                                                                    DateTimeHelper.FromDayNumber(day + 1)
                                                                                                    );
                foreach (var activity in activities)
                {
                    yield return activity;
                }
            }
        }
    }

    /// <summary>
    /// Loads the day view for Outlook calendar timelines in the background and reports each
    /// timeline separately.
    /// </summary>
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory)
        {
            _timelineEntityFactory = timelineEntityFactory;
        }

        /// <summary>
        /// Returns at once, and the work runs on the thread pool. onLoadComplete is called once per
        /// timeline with a single-entry dictionary, and a failure on one timeline does not stop the
        /// rest. The timestamp values in the dictionary are not read.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            Task.Run(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            var calendarTimeline = (OutlookCalendarTimeline) timeline;
                            var outlookCalendars = calendarTimeline.OutlookCalendars;
                            var useCategories = calendarTimeline.UseCategories;

                            var activities = OutlookCalendarImporter.GetEvents(
                                                        outlookCalendars,
                                                        useCategories,
                                                        () => _timelineEntityFactory.Create<Group>(calendarTimeline),
                                                        () => _timelineEntityFactory.Create<Activity>(calendarTimeline), 
                                                        fromLocalTime, toLocalTime);
                        
                            // The result carries the events for the whole from–to range, an empty
                            // folder array and null as its third argument.
                            onLoadComplete(
                                new []{timeline}.ToDictionary(i => i, x => new DayViewLoadResult(
                                    activities,
                                    new Folder[0] {},
                                    null
                                    )), null);
                        }
                        catch (Exception ex)
                        {
                            onLoadComplete(
                                new[] {timeline}.ToDictionary(i => i, x => (DayViewLoadResult)null),
                                ex
                            );
                        }
                    }
                }
                catch (Exception ex)
                {
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary(t => t, x => (DayViewLoadResult) null),
                        ex);
                }
            });
        }
    }
}

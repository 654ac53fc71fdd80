/*
 * Loads day-view data for Google Calendar timelines off the calling thread: BeginLoad schedules
 * the work on the thread pool and returns at once, and the importer fetches each timeline's events
 * for the requested local time range. Results go to onLoadComplete once per timeline rather than
 * in one batch, so a failing timeline is reported without stopping the others.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;

using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Plugins;

#endregion

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
                                           GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps,
                              DateTime fromLocalTime, DateTime toLocalTime,
                              Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // As a result, onLoadComplete runs on a thread-pool thread, not on the caller's
            // thread.
            ThreadPoolUtility.ScheduleOnThreadPool(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                        try
                        {
                            // Each result holds the fetched activities, an empty folder list and a
                            // null third argument, in a one-entry dictionary keyed by this
                            // timeline. The cast to GoogleCalendarTimeline throws for other
                            // timeline types, and that exception goes to the catch below.
                            onLoadComplete(
                                new[] {timeline}
                                    .ToDictionary(t => t, t => new DayViewLoadResult(
                                                                   googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)t).UserName, 
                                                                    () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)t).CalendarsToShow,
                                                                    fromLocalTime, toLocalTime)
                                                                   , new Folder[] {},
                                                                   null))
                                , null);
                        }
                        catch (Exception ex)
                        {
                            // A failed timeline is reported with a null result and its exception,
                            // and the loop then continues with the next key.
                            onLoadComplete(
                                new[] { timeline }
                                    .ToDictionary(t => t, t => (DayViewLoadResult)null)
                                    , ex);
                        }
                }
                catch (Exception ex)
                {
                    // Catches anything that escapes the per-timeline handling and reports every
                    // key with a null result and that exception.
                    onLoadComplete(
                    timelinesWithTimestamps.Keys
                         .ToDictionary(t => t, t => (DayViewLoadResult)null)
                    , ex);
                }
            });
            
        }
    }
}

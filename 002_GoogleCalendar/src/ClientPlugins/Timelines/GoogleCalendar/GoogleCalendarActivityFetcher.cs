/*
 * Supplies a timeline's activities by asking the Google Calendar importer for events one day at a
 * time, newest day first, and yielding them lazily as the caller enumerates. The timeline must be
 * a GoogleCalendarTimeline; its user name and calendar selection go to every importer call, and
 * the factory delegates let the importer create groups and activities bound to that timeline.
 */
#region Using directives

using System.Collections.Generic;

using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Plugins;

#endregion

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
                                             GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
                                               bool matchAdditionalData)
        {
            int lastEndTime = endDate;
            // Walks days backward from endDate down to startDate inclusive: for start 10 and end
            // 12 the days are 12, 11 and 10. Nothing is fetched when startDate exceeds endDate.
            while (lastEndTime >= startDate)
            {
                // Each call covers one whole day, from the start of lastEndTime to the start of
                // the following day.
                Activity[] activities = googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).UserName, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                    DateTimeHelper.FromDayNumber(lastEndTime),DateTimeHelper.FromDayNumber(lastEndTime + 1));
                foreach (Activity activity in activities)
                {
                    yield return activity;
                }

                lastEndTime = lastEndTime - 1;
            }
        }
    }
}

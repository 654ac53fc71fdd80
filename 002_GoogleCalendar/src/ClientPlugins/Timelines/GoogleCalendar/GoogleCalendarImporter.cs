/*
 * Fetches events from the requested calendars for one time range and turns them into ManicTime
 * groups and activities, using the factories the caller passes in. It blocks on the service's
 * task, then makes one group per calendar and one activity per kept event. Timed events are
 * clipped to the range. All-day events are kept only when they cover the whole range, and then
 * they fill it exactly.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Utils;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService)
        {
            this.googleCalendarService = googleCalendarService;
        }

        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity,
            string[] calendarIds, DateTime from, DateTime to)
        {
            // .Result blocks the caller until every calendar has been read, and a failure surfaces
            // as an AggregateException. timelineKey is passed as the user key under which the
            // authorisation token was stored.
            return googleCalendarService.GetEvents(timelineKey, from, to, calendarIds).Result
                .SelectMany(group =>
                {
                    var child = createGroup();
                    child.Color = group.Color;
                    child.TextColor = child.GetTextColor();
                    child.ImportedId = group.Id;
                    child.DisplayName = group.Title;
                    // Example with a range of 09:00–17:00: an all-day event from midnight to the
                    // next midnight passes and becomes 09:00–17:00 with no visible time. A timed
                    // 08:00–10:00 event becomes 09:00–10:00.
                    return group.CalendarEvents.Where(e => !e.IsAllDay || (e.StartTime <= from && e.EndTime >= to))
                        .Select(ev =>
                        {
                            var result = createActivity();
                            result.Name = ev.Summary;
                            // The location is appended in brackets only when it has non-whitespace
                            // text. A null description with a location gives " [location]".
                            result.Description = ev.Description + (!string.IsNullOrWhiteSpace(ev.Location) ? " [" + ev.Location + "]" : "");
                            result.SetGroup(child);
                            result.ImportedId = ev.Id;
                            if (ev.IsAllDay)
                            {
                                result.StartTime = from;
                                result.EndTime = to;
                                result.IsTimeVisible = false;
                            }
                            else
                            {
                                result.StartTime = ev.StartTime < from ? from : ev.StartTime;
                                result.EndTime = ev.EndTime > to ? to : ev.EndTime;
                            }
                            return result;
                        });
                }).ToArray();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class CalendarGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public class CalendarEvent
    {
        public string Id { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public bool IsAllDay { get; set; }

        public static CalendarEvent FromGoogleEvent(Event googleEvent)
        {
            var result = new CalendarEvent
            {
                Id = googleEvent.Id,
                Summary = googleEvent.Summary,
                Description = googleEvent.Description,
                Location = googleEvent.Location,
            };
            var isAllDayEvent = !googleEvent.Start.DateTime.HasValue;
            result.IsAllDay = isAllDayEvent;

            var start = isAllDayEvent ? DateTime.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture) : googleEvent.Start.DateTime.GetValueOrDefault();
            result.StartTime = start;

            var end = !googleEvent.End.DateTime.HasValue ? DateTime.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture) : googleEvent.End.DateTime.GetValueOrDefault();
            result.EndTime = end;

            return result;
        }
    }
}

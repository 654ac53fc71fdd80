/*
 * Stand-in for the Google Calendar API v3 client (Google.Apis.Calendar.v3, not served). Only the
 * members that the plug-in calls. Instead of the web service it answers from a local JSON data file
 * of calendars and events, named by the environment variable GOOGLE_CALENDAR_DATA_FILE:
 *   { "calendars": [ { "id", "summary", "backgroundColor", "selected" } ],
 *     "events": { "<calendar id>": [ { "id", "summary", "description", "location",
 *                                      "start": { "dateTime" | "date" }, "end": { ... } } ] } }
 * A list of events is filtered by calendar and by time range as the service does: an event is
 * listed when it ends after TimeMin and starts before TimeMax.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : IDisposable
    {
        public const string DataFileVariable = "GOOGLE_CALENDAR_DATA_FILE";

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        /// <summary>
        /// The initializer is ignored, so no credentials or application name are used. A missing
        /// data file throws here, whereas the library's constructor contacts nothing.
        /// </summary>
        public CalendarService(BaseClientService.Initializer initializer)
        {
            var file = Environment.GetEnvironmentVariable(DataFileVariable);
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                throw new InvalidOperationException("The calendar service cannot be reached: no data file in " + DataFileVariable);
            var data = JsonConvert.DeserializeObject<DataFile>(File.ReadAllText(file));
            Events = new EventsResource(data.Events ?? new Dictionary<string, List<Event>>());
            CalendarList = new CalendarListResource(data.Calendars ?? new List<CalendarListEntry>());
        }

        public EventsResource Events { get; }
        public CalendarListResource CalendarList { get; }

        public void Dispose()
        {
        }

        class DataFile
        {
            public List<CalendarListEntry> Calendars { get; set; }
            public Dictionary<string, List<Event>> Events { get; set; }
        }
    }

    public class EventsResource
    {
        readonly Dictionary<string, List<Event>> _events;

        internal EventsResource(Dictionary<string, List<Event>> events) => _events = events;

        public ListRequest List(string calendarId) => new ListRequest(_events, calendarId);

        public class ListRequest
        {
            readonly Dictionary<string, List<Event>> _events;
            readonly string _calendarId;

            internal ListRequest(Dictionary<string, List<Event>> events, string calendarId)
            {
                _events = events;
                _calendarId = calendarId;
            }

            public DateTime? TimeMin { get; set; }
            public DateTime? TimeMax { get; set; }
            public bool? SingleEvents { get; set; }

            /// <summary>
            /// SingleEvents has no effect and every match comes back in one page. The service
            /// expands recurring events when SingleEvents is true and splits long lists into pages.
            /// An unknown calendar throws InvalidOperationException here rather than the library's
            /// GoogleApiException.
            /// </summary>
            public Task<Events> ExecuteAsync()
            {
                if (!_events.TryGetValue(_calendarId, out var events))
                    throw new InvalidOperationException("Not Found: calendar " + _calendarId);
                var items = events.Where(e => (TimeMin == null || End(e) > TimeMin) && (TimeMax == null || Start(e) < TimeMax)).ToList();
                return Task.FromResult(new Events { Items = items });
            }

            static DateTime Start(Event e) => e.Start.DateTime ?? ParseDate(e.Start.Date);
            static DateTime End(Event e) => e.End.DateTime ?? ParseDate(e.End.Date);
            static DateTime ParseDate(string date) => DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    public class CalendarListResource
    {
        readonly List<CalendarListEntry> _calendars;

        internal CalendarListResource(List<CalendarListEntry> calendars) => _calendars = calendars;

        public ListRequest List() => new ListRequest(_calendars);

        public class ListRequest
        {
            readonly List<CalendarListEntry> _calendars;

            internal ListRequest(List<CalendarListEntry> calendars) => _calendars = calendars;

            public Task<CalendarList> ExecuteAsync() => Task.FromResult(new CalendarList { Items = _calendars.ToList() });
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class EventDateTime
    {
        public DateTime? DateTime { get; set; }
        public string Date { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string BackgroundColor { get; set; }
        public bool? Selected { get; set; }
    }

    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
    }
}

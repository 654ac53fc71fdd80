/*
 * Reads calendars and events through the Google Calendar v3 API with read-only scope and turns
 * them into plain objects for the importer. Every read builds a fresh client from the token saved
 * under the user key. PromptForCodeAuthorization must have stored that token first, in the same
 * folder and under the same key, or reads throw. Events are converted by
 * CalendarEvent.FromGoogleEvent and colours by ParseColor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Calendar.v3;
using Google.Apis.Util.Store;
using Google.Apis.Services;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Reads a user's calendars and events from Google Calendar. The user's authorisation is kept
    /// in a token store in the plug-in folder: the wizard asks for it once, later reads use it.
    /// </summary>
    public class GoogleCalendarService
    {
        static readonly string[] Scopes = { CalendarService.Scope.CalendarReadonly };

        /// <summary>The application's OAuth client is registered by its maker; there is none here.</summary>
        static readonly ClientSecrets Secrets = new ClientSecrets { ClientId = "", ClientSecret = "" };

        readonly string tokenFolder;

        public GoogleCalendarService(string pluginDirectory)
        {
            // Tokens live in a Tokens subfolder of the plugin directory, which both the prompt and
            // the reads use.
            tokenFolder = Path.Combine(pluginDirectory, "Tokens");
        }

        /// <summary>The events of the given calendars in the range, one group per calendar with its title and colour.</summary>
        public async Task<CalendarGroup[]> GetEvents(string user, DateTime from, DateTime to, string[] calendarIds)
        {
            // The client is disposed when the using block ends. The calendar list is fetched once
            // here and used to look up the title and colour for every requested id.
            using (var service = await CreateServiceAsync(user, CancellationToken.None))
            {
                var calendars = (await service.CalendarList.List().ExecuteAsync()).Items;
                var groups = new List<CalendarGroup>();
                // A null id array gives an empty result. Each id costs one events request, made in
                // the order given.
                foreach (var calendarId in calendarIds ?? new string[0])
                {
                    var request = service.Events.List(calendarId);
                    request.TimeMin = from;
                    request.TimeMax = to;
                    // SingleEvents asks Google to expand recurring events, so each occurrence
                    // arrives as its own event with its own start and end.
                    request.SingleEvents = true;
                    var events = await request.ExecuteAsync();
                    // An id missing from the user's list still yields a group, titled with the id
                    // itself and given the fallback colour.
                    var calendar = calendars.FirstOrDefault(c => c.Id == calendarId);
                    groups.Add(new CalendarGroup
                    {
                        Id = calendarId,
                        Title = calendar?.Summary ?? calendarId,
                        Color = ParseColor(calendar?.BackgroundColor),
                        CalendarEvents = events.Items.Select(CalendarEvent.FromGoogleEvent).ToArray()
                    });
                }
                return groups.ToArray();
            }
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarListAsync(string user)
        {
            // Maps each calendar to its id and title only; IsSelected is left false.
            using (var service = await CreateServiceAsync(user, CancellationToken.None))
                return (await service.CalendarList.List().ExecuteAsync()).Items
                    .Select(c => new GoogleCalendarListItem { Id = c.Id, Title = c.Summary }).ToArray();
        }

        /// <summary>Signs the user in through the browser and keeps the token in the store.</summary>
        public Task<UserCredential> PromptForCodeAuthorization(string user, CancellationToken ct) =>
            GoogleWebAuthorizationBroker.AuthorizeAsync(Secrets, Scopes, user, ct, new FileDataStore(tokenFolder, true));

        /// <summary>
        /// Builds the API client from the stored token without prompting. A missing token throws
        /// InvalidOperationException. The UserCredential ties the token to the flow, so the client
        /// can refresh it.
        /// </summary>
        async Task<CalendarService> CreateServiceAsync(string user, CancellationToken ct)
        {
            var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = Secrets,
                Scopes = Scopes,
                DataStore = new FileDataStore(tokenFolder, true)
            });
            var token = await flow.LoadTokenAsync(user, ct);
            if (token == null)
                throw new InvalidOperationException("Google Calendar is not authorised for " + user);
            return new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = new UserCredential(flow, user, token),
                ApplicationName = "ManicTime"
            });
        }

        /// <summary>
        /// Turns a hex colour into an int with the top byte forced to FF. For example, "#a4bdfc"
        /// trims to "a4bdfc", parses to 0xA4BDFC, and the OR gives 0xFFA4BDFC, which unchecked
        /// stores as a negative int. Null or empty gives the fixed 0xFF808080.
        /// </summary>
        static int ParseColor(string color) =>
            string.IsNullOrEmpty(color) ? unchecked((int)0xFF808080) : unchecked((int)0xFF000000 | Convert.ToInt32(color.TrimStart('#'), 16));
    }

    public class GoogleCalendarListItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// The service never sets this flag.
        /// </summary>
        public bool IsSelected { get; set; }
    }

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
            // Google gives timed events a DateTime and all-day events only a date string, so a
            // missing DateTime marks an all-day event.
            var isAllDayEvent = !googleEvent.Start.DateTime.HasValue;
            result.IsAllDay = isAllDayEvent;

            // An all-day date parses to midnight with DateTimeKind.Unspecified. Google's end date
            // for all-day events is exclusive, so a one-day event ends at midnight of the next
            // day. That lets it cover a range within that day in the importer's check.
            var start = isAllDayEvent ? DateTime.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture) : googleEvent.Start.DateTime.GetValueOrDefault();
            result.StartTime = start;

            // The end is tested on its own DateTime rather than on isAllDayEvent.
            var end = !googleEvent.End.DateTime.HasValue ? DateTime.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture) : googleEvent.End.DateTime.GetValueOrDefault();
            result.EndTime = end;

            return result;
        }
    }
}

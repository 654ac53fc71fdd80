/*
 * Fetches calendar events for a time range from the Office 365 REST calendar view and returns them
 * as Office365CalendarItem objects. GetCalendarItems first calls EnsureAuthorized, which renews
 * the token in the Office365Credentials object only when the stored expiry has passed. When a
 * timeline is passed in, EnsureAuthorized also writes the renewed credentials back to that
 * timeline through the timelines message client. The bearer header is built only after that check,
 * so it carries whatever token the check left in place.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using global::ClientPlugins.Timelines.ExchangeCalendar.Properties;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication _authentication;
        /// <summary>
        /// EnsureAuthorized reads the expiry, token cache and authority from this object to choose
        /// between doing nothing, a silent refresh or a full authentication.
        /// </summary>
        private readonly Office365Credentials _globalCredentials;
        private readonly TimelinesMessageClient _timelines;

        public Office365CalendarService(
            Office365Credentials globalCredentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient)
        {
            _globalCredentials = globalCredentials;
            _authentication = authentication;
            _timelines = timelinesMessageClient;
        }

        public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from, DateTime to,
            ExchangeCalendarTimeline timeline = null)
        {
            await EnsureAuthorized(timeline).ConfigureAwait(false);

            var authHeader = new AuthenticationHeaderValue("Bearer", _globalCredentials.AccessToken);

            // The service's address can be pointed elsewhere with the OFFICE365_API_ADDRESS setting.
            var requestUriFormat = (Environment.GetEnvironmentVariable("OFFICE365_API_ADDRESS") ?? "https://outlook.office.com") + "/api/v2.0/Me/calendarView" + "?$select=Subject,IsAllDay,Start,End,Organizer,Attendees" + "&$orderby=Start/DateTime" + "&startDateTime={0:s}&endDateTime={1:s}";

            string content;
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                httpClient.DefaultRequestHeaders.Authorization = authHeader;
                // Asks the service to return Start and End in UTC, which matches the Utc handling
                // used when the response is deserialized below.
                httpClient.DefaultRequestHeaders.Add("Prefer", "outlook.timezone=\"UTC\"");

                // The s format writes each DateTime as yyyy-MM-ddTHH:mm:ss with no offset, so the
                // range is sent exactly as passed in, without any conversion.
                var response = await httpClient.GetAsync(string.Format(requestUriFormat, from, to)).ConfigureAwait(false);
                content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // The body is read before the status check so that the text of a failed response
                // can be put into the WebException message.
                if (!response.IsSuccessStatusCode)
                    throw new WebException(string.Format(Resources.ApiConnection_ResponseFormatIsNotSuccessful, response.StatusCode, content));
            }

            // The events are the array under the top-level value property of the response object.
            return JsonConvert.DeserializeObject<Office365CalendarItem[]>(JObject.Parse(content)["value"].ToString(), new JsonSerializerSettings
            {
                DateTimeZoneHandling = DateTimeZoneHandling.Utc
            });
        }

        /// <summary>
        /// Copies the current credentials onto the timeline, with the token cache stored as one int
        /// per byte. It then takes the UpdateDate returned by the update, so the local timeline
        /// object matches the saved one.
        /// </summary>
        private void SaveCredentialsToTimeline(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _globalCredentials.AccessToken;
            timeline.ValidUntilUtc = _globalCredentials.ValidUntil.ToString();
            timeline.SerializedTokenCache = _globalCredentials.TokenCache.Select(b => (int)b).ToArray();
            timeline.Authority = _globalCredentials.Authority;

            var updatedTimeline = _timelines.UpdateTimeline(timeline, CancellationToken.None).Result;
            timeline.UpdateDate = updatedTimeline.UpdateDate;
        }

        private async Task EnsureAuthorized(ExchangeCalendarTimeline timeline)
        {
            var validUntilUtc = DateTimeOffset.UtcNow.Add(TimeSpan.FromMinutes(0));
            // A token whose expiry is at or after the current time is used as it is, and nothing
            // is renewed.
            if (_globalCredentials.ValidUntil >= validUntilUtc)
                return;

            // Without a token cache or an authority, a silent refresh has nothing to start from,
            // so a full authentication runs instead.
            if (_globalCredentials.TokenCache == null || _globalCredentials.Authority == null)
                await _authentication.AuthenticateAsync().ConfigureAwait(false);
            else
                await _authentication.RefreshTokenSilentlyAsync().ConfigureAwait(false);

            if (timeline != null)
                SaveCredentialsToTimeline(timeline);
        }
    }
}

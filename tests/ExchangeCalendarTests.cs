using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins;
using HostRunner;
using ExchangeWebService;
using Office365Server;
using Xunit;

namespace Tests
{
    public class ExchangeCalendarTests : IDisposable
    {
        const string TypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
        readonly TestFolder _folder = new TestFolder();
        readonly Office365CalendarServer _server;
        readonly Host _host;

        public ExchangeCalendarTests()
        {
            // a1 lasts all of 1 December, m1 runs from 23:00 across midnight to 01:00, and x1 is a
            // week later. For a 1 to 2 December range, the server's rule (ends after the start,
            // begins before the end) keeps a1 and m1 and drops x1.
            var events = _folder.File("events.json", @"[
  { ""Id"": ""a1"", ""Subject"": ""Conference"", ""IsAllDay"": true, ""Start"": { ""DateTime"": ""2026-12-01T00:00:00"" }, ""End"": { ""DateTime"": ""2026-12-02T00:00:00"" },
    ""Organizer"": { ""EmailAddress"": { ""Address"": ""boss@example.com"" } } },
  { ""Id"": ""m1"", ""Subject"": ""Review"", ""IsAllDay"": false, ""Start"": { ""DateTime"": ""2026-12-01T23:00:00"" }, ""End"": { ""DateTime"": ""2026-12-02T01:00:00"" },
    ""Organizer"": { ""EmailAddress"": { ""Address"": ""me@example.com"" } },
    ""Attendees"": [ { ""Type"": ""Required"", ""EmailAddress"": { ""Address"": ""ann@example.com"" } }, { ""Type"": ""Optional"", ""EmailAddress"": { ""Address"": ""bob@example.com"" } } ] },
  { ""Id"": ""x1"", ""Subject"": ""Later"", ""IsAllDay"": false, ""Start"": { ""DateTime"": ""2026-12-08T10:00:00"" }, ""End"": { ""DateTime"": ""2026-12-08T11:00:00"" },
    ""Organizer"": { ""EmailAddress"": { ""Address"": ""me@example.com"" } } }
]");
            // The variable is set here, which xUnit runs for each test, so a test that points it
            // elsewhere does not carry over to the next.
            _server = new Office365CalendarServer(events, FreePort());
            _server.Start();
            Environment.SetEnvironmentVariable("OFFICE365_API_ADDRESS", _server.Address);
            _host = new Host(typeof(ExchangeCalendarLoaderPlugin).Assembly.Location, _folder.Path);
            _host.LoadPlugins();
        }

        /// <summary>
        /// Binding port 0 lets the system choose an unused port, which is read back and released
        /// for the server to bind.
        /// </summary>
        static int FreePort()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        public void Dispose()
        {
            _server.Dispose();
            _folder.Dispose();
        }

        /// <summary>A timeline holding a valid token, opened in the editor as the host does after the wizard.</summary>
        ExchangeCalendarTimeline EditedTimeline(out AddExchangeCalendarSourceTimelineViewModel editor)
        {
            var timeline = (ExchangeCalendarTimeline)_host.Timelines.CreateTimeline(TypeName, null);
            timeline.ExchangeCalendarId = "calendar";
            timeline.AccessToken = "stored-token";
            // The token expires an hour from now, and the 15 minute interval is what the editor
            // later shows as "15".
            timeline.ValidUntilUtc = DateTimeOffset.UtcNow.AddHours(1).ToString("o");
            timeline.Authority = "https://login.example/common";
            timeline.SerializedTokenCache = new[] { 1, 2 };
            timeline.DataUpdateInterval = TimeSpan.FromMinutes(15);
            // SourceEditors holds factories, so this call creates a new editor. It receives the
            // timeline through the wizard state and is then loaded as the view would load it.
            editor = (AddExchangeCalendarSourceTimelineViewModel)_host.Timelines.SourceEditors[TypeName]();
            editor.State = new TimelineEditorWizardState { EditedTimeline = timeline };
            editor.OnViewLoaded(false);
            return timeline;
        }

        [Fact]
        public void Registration_gives_timeline_type_source_type_loader_editor_setup_and_fetcher()
        {
            var registry = _host.Timelines;
            // Every registry is keyed by the timeline type name, and exactly one application setup
            // is expected.
            Assert.Equal(TypeName, registry.TimelineTypes[TypeName].TypeName);
            Assert.IsType<ExchangeCalendarTimeline>(registry.CreateTimeline(TypeName, null));
            Assert.IsType<ExchangeCalendarDayViewLoader>(registry.DayViewLoaders[TypeName]);
            Assert.IsType<ExchangeCalendarActivityFetcher>(registry.ActivityFetchers[TypeName]);
            Assert.Equal(TypeName, registry.ApplicationSetups.Single().SourceType.Name);
        }

        [Fact]
        public void Day_view_gives_one_group_with_all_day_events_spanning_and_times_clipped_to_the_range()
        {
            var timeline = EditedTimeline(out var editor);
            Assert.Equal("15", editor.UpdateInterval);

            // Conference keeps its whole day and is shown without times, while Review, 23:00 to
            // 01:00, is cut at 2 December 00:00. Its description is the subject, the organizer, a
            // single-space line and the required attendee; the optional attendee does not appear.
            var activities = _host.LoadDayView(TypeName, timeline, new DateTime(2026, 12, 1), new DateTime(2026, 12, 2));

            Assert.Equal(new[] { "Conference", "Review" }, activities.Select(a => a.Name));
            Assert.Single(activities.Select(a => a.Group).Distinct());
            Assert.Equal("Exchange Calendar", activities[0].Group.DisplayName);
            Assert.Equal(new DateTime(2026, 12, 1), activities[0].StartTime);
            Assert.Equal(new DateTime(2026, 12, 2), activities[0].EndTime);
            Assert.False(activities[0].IsTimeVisible);
            Assert.Equal(new DateTime(2026, 12, 2), activities[1].EndTime);
            Assert.Equal("Review\nme@example.com\n \nRequired: ann@example.com", activities[1].Description);
            Assert.Equal("m1", activities[1].ImportedId);
        }

        [Fact]
        public void Fetcher_reads_the_given_days_up_to_the_end_of_the_last()
        {
            var timeline = EditedTimeline(out _);
            // From and to are the same day number, and the range runs to the end of that day, so
            // Review is again cut at 2 December 00:00.
            var day = DateTimeHelper.ToDayNumber(new DateTime(2026, 12, 1));

            var activities = _host.Timelines.ActivityFetchers[TypeName].Enumerate(timeline, day, day, null, false).ToArray();

            Assert.Equal(new[] { "Conference", "Review" }, activities.Select(a => a.Name));
            Assert.Equal(new DateTime(2026, 12, 2), activities[1].EndTime);
        }

        [Fact]
        public void Day_view_of_a_timeline_with_user_name_and_password_reads_the_web_services_calendar_view()
        {
            // A certificate made here, as the README's openssl step makes it, and trusted by this process only.
            Process.Start(new ProcessStartInfo("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout {_folder.Path}/key.pem -out {_folder.Path}/cert.pem") { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
            // Exports the key and certificate as a PKCS#12 file with an empty password, using
            // PBE-SHA1-3DES and an SHA-1 MAC rather than openssl's defaults, for X509Certificate2
            // to load below.
            Process.Start(new ProcessStartInfo("openssl", $"pkcs12 -export -in {_folder.Path}/cert.pem -inkey {_folder.Path}/key.pem -out {_folder.Path}/cert.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1") { UseShellExecute = false }).WaitForExit();
            var certificate = new X509Certificate2(Path.Combine(_folder.Path, "cert.pfx"), "");
            // Accepts any certificate without policy errors, and otherwise only the one made
            // above, compared by hash. The callback is process-wide and stays set after the test.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => errors == SslPolicyErrors.None || cert.GetCertHashString() == certificate.GetCertHashString();
            // Web-services items have their own form: IsAllDayEvent, UTC times as plain strings,
            // Location and a list of required attendees.
            var items = _folder.File("items.json", @"[
  { ""Id"": ""a1"", ""Subject"": ""Conference"", ""IsAllDayEvent"": true, ""Start"": ""2026-12-01T00:00:00Z"", ""End"": ""2026-12-02T00:00:00Z"" },
  { ""Id"": ""m1"", ""Subject"": ""Review"", ""Location"": ""Room 2"", ""Start"": ""2026-12-01T23:00:00Z"", ""End"": ""2026-12-02T01:00:00Z"", ""RequiredAttendees"": [ ""ann@example.com"" ] },
  { ""Id"": ""x1"", ""Subject"": ""Later"", ""Start"": ""2026-12-08T10:00:00Z"", ""End"": ""2026-12-08T11:00:00Z"" } ]");
            // The server serves over TLS with the certificate and takes user me with password
            // secret; the using block disposes it at the end.
            using (var server = new ExchangeWebServiceServer(items, "me", "secret", certificate, FreePort()))
            {
                server.Start();
                Environment.SetEnvironmentVariable("EXCHANGE_WEB_SERVICE_ADDRESS", server.Address);
                var timeline = _host.Timelines.CreateTimeline(TypeName, null);
                _host.StoreCredentials(timeline, "me", "secret");

                var activities = _host.LoadDayView(TypeName, timeline, new DateTime(2026, 12, 1), new DateTime(2026, 12, 2));

                Assert.Equal(new[] { "Conference", "Review" }, activities.Select(a => a.Name));
                Assert.Equal(new DateTime(2026, 12, 2), activities[0].EndTime);
                Assert.Equal(new DateTime(2026, 12, 2), activities[1].EndTime);
                // The second description line is the Location, Room 2, where the Office 365 path
                // gave the organizer.
                Assert.Equal("Review\nRoom 2\n \nRequired: ann@example.com", activities[1].Description);
                Assert.Equal("m1", activities[1].ImportedId);

                // With the wrong password the server refuses the request, and the failure surfaces
                // as an exception whose innermost message contains the 401 status.
                _host.StoreCredentials(timeline, "me", "wrong");
                var error = Record.Exception(() => _host.LoadDayView(TypeName, timeline, new DateTime(2026, 12, 1), new DateTime(2026, 12, 2)));
                Assert.Contains("401", error.GetBaseException().Message);
            }
        }

        [Fact]
        public void A_non_success_answer_of_the_service_is_an_error()
        {
            var timeline = EditedTimeline(out _);
            // Appending /elsewhere changes the request path, which the stub answers with 404 and
            // the ResourceNotFound code. The innermost exception must be a WebException whose
            // message holds both the status name and that code from the body.
            Environment.SetEnvironmentVariable("OFFICE365_API_ADDRESS", _server.Address + "/elsewhere");

            var error = Record.Exception(() => _host.LoadDayView(TypeName, timeline, new DateTime(2026, 12, 1), new DateTime(2026, 12, 2)));

            var webError = Assert.IsType<WebException>(error.GetBaseException());
            Assert.Contains("NotFound", webError.Message);
            Assert.Contains("ResourceNotFound", webError.Message);
        }
    }
}

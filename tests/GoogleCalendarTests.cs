/*
 * Tests for the Google calendar timeline plugin, run through a host that loads the plugin assembly
 * into a temporary folder. The constructor writes a JSON file of two calendars and their events,
 * points GOOGLE_CALENDAR_DATA_FILE at it, builds the host, stores a token for user "me" and only
 * then loads the plugins. Each test builds a timeline through the host's registry and checks what
 * the day-view loader, the activity fetcher or the wizard makes of that data. User "nobody" has no
 * stored token, which is how the error paths are reached.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins;
using HostRunner;
using Xunit;

namespace Tests
{
    public class GoogleCalendarTests : IDisposable
    {
        /// <summary>
        /// The source type name is the key for the registry look-ups here; a timeline saved by the
        /// wizard carries TimelineTypeName instead, and the wizard test checks that the loader also
        /// answers to that.
        /// </summary>
        const string TypeName = GoogleCalendarLoaderPlugin.SourceTypeName;
        readonly TestFolder _folder = new TestFolder();
        readonly Host _host;

        public GoogleCalendarTests()
        {
            // The work calendar has two events on the first day, one of which runs past midnight,
            // and one a week later. The home calendar has an all-day event covering one day and
            // one whose start and end dates are equal.
            var data = _folder.File("calendars.json", @"{
  ""calendars"": [ { ""id"": ""work"", ""summary"": ""Work"", ""backgroundColor"": ""#9fc6e7"" },
                   { ""id"": ""home"", ""summary"": ""Home"", ""backgroundColor"": ""#7bd148"" } ],
  ""events"": {
    ""work"": [ { ""id"": ""w1"", ""summary"": ""Stand-up"", ""location"": ""Room 1"", ""start"": { ""dateTime"": ""2026-12-01T09:00:00"" }, ""end"": { ""dateTime"": ""2026-12-01T09:15:00"" } },
                { ""id"": ""w2"", ""summary"": ""Release"", ""start"": { ""dateTime"": ""2026-12-01T22:00:00"" }, ""end"": { ""dateTime"": ""2026-12-02T02:00:00"" } },
                { ""id"": ""w3"", ""summary"": ""Later"", ""start"": { ""dateTime"": ""2026-12-08T10:00:00"" }, ""end"": { ""dateTime"": ""2026-12-08T11:00:00"" } } ],
    ""home"": [ { ""id"": ""h1"", ""summary"": ""Holiday"", ""start"": { ""date"": ""2026-12-01"" }, ""end"": { ""date"": ""2026-12-02"" } },
                { ""id"": ""h2"", ""summary"": ""Trip"", ""start"": { ""date"": ""2026-12-01"" }, ""end"": { ""date"": ""2026-12-01"" } } ]
  }
}");
            // This is set before the host is built and the plugins loaded, so it is in place
            // before any plugin code runs.
            Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_DATA_FILE", data);
            _host = new Host(typeof(GoogleCalendarLoaderPlugin).Assembly.Location, _folder.Path);
            // The token path comes from the host's context, so it can only be written after the
            // host exists but must come before LoadPlugins. A rooted plugin directory makes
            // Path.Combine inside TestFolder.File ignore the temporary folder.
            _folder.File(Path.Combine(_host.Context.PluginDirectory, "Tokens", "Google.Apis.Auth.OAuth2.Responses.TokenResponse-me"),
                @"{""access_token"":""a"",""token_type"":""Bearer"",""expires_in"":3600,""refresh_token"":""r"",""IssuedUtc"":""2026-12-18T00:00:00Z""}");
            _host.LoadPlugins();
        }

        public void Dispose() => _folder.Dispose();

        GoogleCalendarTimeline Timeline(string user, params string[] calendars)
        {
            // Passing null as the second argument still gives a timeline that can be cast to
            // GoogleCalendarTimeline.
            var timeline = (GoogleCalendarTimeline)_host.Timelines.CreateTimeline(TypeName, null);
            timeline.UserName = user;
            timeline.CalendarsToShow = calendars;
            return timeline;
        }

        [Fact]
        public void Registration_gives_timeline_type_source_type_loader_editor_and_fetcher()
        {
            var registry = _host.Timelines;
            Assert.True(registry.TimelineTypes[TypeName].IsPreferred);
            Assert.Equal(59, registry.SourceTypes[TypeName].Order);
            Assert.IsType<GoogleCalendarDayViewLoader>(registry.DayViewLoaders[TypeName]);
            Assert.IsType<GoogleCalendarActivityFetcher>(registry.ActivityFetchers[TypeName]);
            Assert.IsType<AddGoogleCalendarTimelineViewModel>(registry.SourceEditors[TypeName]());
        }

        [Fact]
        public void Day_view_groups_per_calendar_with_colours_clips_to_the_range_and_keeps_covering_all_day_events()
        {
            // The range runs from midnight on the first day to midnight on the next, so the event
            // a week later falls outside it.
            var activities = _host.LoadDayView(TypeName, Timeline("me", "work", "home"), new DateTime(2026, 12, 1), new DateTime(2026, 12, 2));

            // Events come calendar by calendar in the order requested. The home event whose end
            // equals its start is not in the result.
            Assert.Equal(new[] { "Stand-up", "Release", "Holiday" }, activities.Select(a => a.Name));
            Assert.Equal(new[] { "Work", "Work", "Home" }, activities.Select(a => a.Group.DisplayName));
            // The calendar colour "#9fc6e7" becomes 0xFF9FC6E7, the same RGB with full alpha, and
            // unchecked lets that value fit an int.
            Assert.Equal(unchecked((int)0xFF9FC6E7), activities[0].Group.Color);
            Assert.Equal("work", activities[0].Group.ImportedId);
            // The location is written in square brackets after a leading space.
            Assert.Equal(" [Room 1]", activities[0].Description);
            // The release runs from 22:00 to 02:00, and here it is cut off at the end of the
            // range, midnight.
            Assert.Equal(new DateTime(2026, 12, 2), activities[1].EndTime);
            Assert.Equal(new DateTime(2026, 12, 1), activities[2].StartTime);
            // The all-day event starts at midnight of its day and is marked to show no time.
            Assert.False(activities[2].IsTimeVisible);
        }

        [Fact]
        public void Day_view_of_a_user_without_a_stored_token_reports_the_error()
        {
            // GetBaseException is used because the host may wrap the loader's error.
            var error = Record.Exception(() => _host.LoadDayView(TypeName, Timeline("nobody", "work"), new DateTime(2026, 12, 1), new DateTime(2026, 12, 2)));
            Assert.Contains("not authorised", error.GetBaseException().Message);
        }

        [Fact]
        public void Fetcher_walks_the_days_from_the_last_to_the_first()
        {
            var start = DateTimeHelper.ToDayNumber(new DateTime(2026, 12, 1));
            // Day numbers bound the range, so start and start + 1 cover the first day and the
            // next.
            var activities = _host.Timelines.ActivityFetchers[TypeName].Enumerate(Timeline("me", "work"), start, start + 1, null, false).ToArray();

            // The later day comes first and yields only the release, with its full 02:00 end. The
            // first day then yields the stand-up and the release again, since that event overlaps
            // both days.
            Assert.Equal(new[] { "Release", "Stand-up", "Release" }, activities.Select(a => a.Name));
            Assert.Equal(new DateTime(2026, 12, 2, 2, 0, 0), activities[0].EndTime);
        }

        [Fact]
        public void Wizard_saves_a_new_timeline_of_the_registered_type_that_the_registered_loader_loads()
        {
            // A second token is stored under the current OS account name, next to the one for
            // "me".
            _folder.File(Path.Combine(_host.Context.PluginDirectory, "Tokens", "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + Environment.UserName),
                @"{""access_token"":""a"",""token_type"":""Bearer"",""expires_in"":3600,""refresh_token"":""r"",""IssuedUtc"":""2026-12-18T00:00:00Z""}");
            var wizard = (AddGoogleCalendarTimelineViewModel)_host.Timelines.SourceEditors[TypeName]();
            wizard.State = new TimelineEditorWizardState();
            wizard.OnViewLoaded(false);
            wizard.AuthorizeCommand.Execute();
            // Authorisation fills the calendar list in the background, so the test polls for up to
            // ten seconds before using it.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => wizard.CalendarList != null, 10000));

            wizard.CalendarList[0].IsSelected = true;
            // SaveTimeline is non-public and returns whether it saved, so it is reached through
            // reflection.
            Assert.True((bool)typeof(AddGoogleCalendarTimelineViewModel).GetMethod("SaveTimeline", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(wizard, null));
            var saved = (GoogleCalendarTimeline)wizard.State.NewTimelines.Single();
            Assert.Equal(GoogleCalendarLoaderPlugin.TimelineTypeName, saved.TimelineTypeName);
            Assert.Equal(new[] { "work" }, saved.CalendarsToShow);
            var activities = _host.LoadDayView(saved.TimelineTypeName, saved, new DateTime(2026, 12, 1), new DateTime(2026, 12, 2));
            Assert.Equal(new[] { "Stand-up", "Release" }, activities.Select(a => a.Name));
        }

        [Fact]
        public void Wizard_loads_the_calendar_list_marks_the_timelines_calendars_and_saves_only_with_a_selection()
        {
            var edited = Timeline("me", "home");
            var wizard = (AddGoogleCalendarTimelineViewModel)_host.Timelines.SourceEditors[TypeName]();
            // With an edited timeline in the state, the list and its selection can be checked
            // right after OnViewLoaded, with no wait.
            wizard.State = new TimelineEditorWizardState { EditedTimeline = edited };
            wizard.OnViewLoaded(false);

            // Only "home", the second calendar in the file, was chosen on the edited timeline.
            Assert.Equal(new[] { false, true }, wizard.CalendarList.Select(c => c.IsSelected));
            var save = typeof(AddGoogleCalendarTimelineViewModel).GetMethod("SaveTimeline", BindingFlags.Instance | BindingFlags.NonPublic);
            wizard.CalendarList[0].IsSelected = true;
            Assert.True((bool)save.Invoke(wizard, null));
            // The saved calendars follow the list's order, work then home, and not the order in
            // which they were selected.
            Assert.Equal(new[] { "work", "home" }, edited.CalendarsToShow);
            // An edited timeline goes to UpdatedTimelines; the new-timeline test finds its result
            // in NewTimelines.
            Assert.Same(edited, wizard.State.UpdatedTimelines.Single());

            foreach (var calendar in wizard.CalendarList)
                calendar.IsSelected = false;
            // With nothing selected, saving returns false and sets Error, and no exception is
            // thrown.
            Assert.False((bool)save.Invoke(wizard, null));
            Assert.Equal("No calendar selected.", wizard.Error.Message);

            // A calendar list that fails to load is reported, and saving then refuses instead of failing.
            var offline = (AddGoogleCalendarTimelineViewModel)_host.Timelines.SourceEditors[TypeName]();
            offline.State = new TimelineEditorWizardState { EditedTimeline = Timeline("nobody", "home") };
            offline.OnViewLoaded(false);
            // Without a token the calendar list fails in the background, so the test polls for
            // Error instead.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => offline.Error != null, 10000));
            Assert.Contains("not authorised", offline.Error.GetBaseException().Message);
            Assert.False((bool)save.Invoke(offline, null));
            Assert.Equal("No calendar selected.", offline.Error.Message);
        }
    }
}

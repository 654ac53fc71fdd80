/*
 * Drives CustomTitleRetreiver through the test host, with each test in its own temporary folder. A
 * tab-separated rules file named 7558 in the plugin directory maps a process name and a regular
 * expression over the window title to a document path and name. The tests cover registration,
 * which creates that file, moves an older file named 7174 and follows setting 7214 for jump-list
 * recent files. They also cover matching and caching per window, reloading after the file changes,
 * and naming a folder after its newest jump-list file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared.DocumentTracking;
using HostRunner;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;
using Xunit;

namespace Tests
{
    public class CustomTitleTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder and host;
        /// Dispose removes the folder afterwards.
        /// </summary>
        readonly TestFolder _folder = new TestFolder();
        readonly Host _host;

        public CustomTitleTests()
        {
            _host = new Host(typeof(CustomTitleRetreiver).Assembly.Location, _folder.Path);
        }

        public void Dispose() => _folder.Dispose();

        string RulesFile => Path.Combine(_host.Context.PluginDirectory, "7558");

        /// <summary>
        /// LoadPlugins returns the registrators; Single requires exactly one, and the cast requires
        /// it to be this plugin's PluginRegistrator.
        /// </summary>
        PluginRegistrator Load() => (PluginRegistrator)_host.LoadPlugins().Single();

        /// <summary>
        /// processId defaults to 1; passing another id makes the lookup come from a different
        /// window.
        /// </summary>
        DocumentInfo Lookup(string process, string title, int processId = 1) =>
            _host.Services.GetAll<IDocumentRetreiver>().Single().GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = processId });

        [Fact]
        public void Registration_registers_the_retriever_creates_the_settings_file_and_follows_the_recent_documents_setting()
        {
            // Set before loading, so the jump-list retriever starts enabled.
            _host.AppSettings.Set("7214", "true");
            var registrator = Load();

            Assert.IsType<CustomTitleRetreiver>(_host.Services.GetAll<IDocumentRetreiver>().Single());
            Assert.Equal(CustomTitleRetreiver.DefaultTitleFormat, File.ReadAllText(RulesFile));
            var jumpList = (JumpListRecentFileRetriever)Reflect.Field(registrator, "jumpListRetreiver");
            Assert.True(jumpList.IsEnabled);
            // While registered, the retriever follows later changes of the setting. After Dispose
            // it no longer does, so setting true again leaves it disabled.
            _host.AppSettings.Set("7214", "false");
            Assert.False(jumpList.IsEnabled);
            registrator.Dispose();
            _host.AppSettings.Set("7214", "true");
            Assert.False(jumpList.IsEnabled);
        }

        [Fact]
        public void Registration_moves_the_old_settings_file_by_its_cases()
        {
            // The old file sits in the folder root and the new one in the plugin directory. The
            // four cases run in order on the same folder, each starting from the files the one
            // before left.
            var oldFile = Path.Combine(_folder.Path, "7174");

            // A customised old file replaces a missing new file.
            _folder.File("7174", "notepad\t(.*)\n");
            Load().Dispose();
            Assert.False(File.Exists(oldFile));
            Assert.Equal("notepad\t(.*)\n", File.ReadAllText(RulesFile));

            // A customised new file is kept and the old file stays.
            _folder.File("7174", "other\t(.*)\n");
            // RulesFile still holds the notepad rule moved in by the first case, so it counts as
            // customised.
            Load().Dispose();
            Assert.True(File.Exists(oldFile));
            Assert.Equal("notepad\t(.*)\n", File.ReadAllText(RulesFile));

            // An old file with only the default format is deleted.
            _folder.File("7174", CustomTitleRetreiver.DefaultTitleFormat);
            // The rules file is not checked here; it still holds the notepad rule.
            Load().Dispose();
            Assert.False(File.Exists(oldFile));

            // A default new file is replaced by a customised old one.
            File.WriteAllText(RulesFile, CustomTitleRetreiver.DefaultTitleFormat);
            _folder.File("7174", "moved\t(.*)\n");
            Load().Dispose();
            Assert.Equal("moved\t(.*)\n", File.ReadAllText(RulesFile));
        }

        [Fact]
        public void Document_comes_from_the_title_by_the_rules_file_and_is_cached_for_its_window()
        {
            // The first line starts with # and the second has no tab, so only the notepad rule
            // applies; the last lookup shows the # line matches nothing.
            _folder.File(RulesFile, "# comment\tline\nno tab here\nnotepad\t^(.*) - Notepad$\n");
            Load();

            // NOTEPAD matches the rule written as notepad, so process names compare without case.
            // With only a title expression, its single capture gives both path and name.
            var document = Lookup("NOTEPAD", @"C:\notes\todo.txt - Notepad");
            Assert.Equal(@"C:\notes\todo.txt", document.Path);
            Assert.Equal(@"C:\notes\todo.txt", document.Name);
            Assert.Equal(DocumentTypes.File, document.DocumentType);
            // The same process id and title return the same object. Another process id gets a new
            // one, and a changed title on the same id is matched afresh.
            Assert.Same(document, Lookup("NOTEPAD", @"C:\notes\todo.txt - Notepad"));
            Assert.NotSame(document, Lookup("NOTEPAD", @"C:\notes\todo.txt - Notepad", processId: 2));
            Assert.Equal("Untitled", Lookup("notepad", "Untitled - Notepad").Path);
            // A title the expression does not match gives null rather than the raw title.
            Assert.Null(Lookup("notepad", "Untitled"));
            Assert.Null(Lookup("comment", "line"));
        }

        [Fact]
        public void Rules_with_separator_prefix_and_suffix_build_path_and_name()
        {
            // For editor, the title expression captures /srv/docs and plan.md and the expected
            // path is /srv/docs/plan.md; the name expression captures plan.md and the expected
            // name is plan.md!. The viewer rule leaves its third field and everything after the
            // name expression empty.
            _folder.File(RulesFile,
                "editor\t^\\[(.*)\\] (.*) - Editor$\t$1/$2\t^\\[.*\\] (.*) - Editor$\t$1!\n" +
                "viewer\t^View: *(.*)? \\| (.*)$\t\t^(.*) \\|\n");
            Load();

            var edited = Lookup("editor", "[/srv/docs] plan.md - Editor");
            Assert.Equal("/srv/docs/plan.md", edited.Path);
            Assert.Equal("plan.md!", edited.Name);

            // In this title the optional first group captures an empty string and the second
            // /tmp/a.pdf, the expected path. The name expression captures "View: " with a trailing
            // space, and the expected name is "View:" without it.
            var viewed = Lookup("viewer", "View:  | /tmp/a.pdf", processId: 2);
            Assert.Equal("/tmp/a.pdf", viewed.Path);
            Assert.Equal("View:", viewed.Name);
            // Without the bracketed folder the editor expression does not match, so the lookup
            // gives null.
            Assert.Null(Lookup("editor", "plan.md - Editor", processId: 3));
        }

        [Fact]
        public void Rules_are_read_again_after_the_rules_file_changes()
        {
            _folder.File(RulesFile, "app\t^old (.*)$\n");
            Load();
            Assert.Equal("x", Lookup("app", "old x").Path);

            // The rules are reread in the background after a change, so the lookup is polled every
            // 100 ms for up to 10 seconds until it gives a document. A null after the deadline
            // fails the assertion that follows.
            DocumentInfo LookupAfterChange(string title)
            {
                var deadline = DateTime.UtcNow.AddSeconds(10);
                DocumentInfo document = null;
                while (document == null && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(100);
                    document = Lookup("app", title);
                }
                return document;
            }

            File.WriteAllText(RulesFile, "app\t^new (.*)$\n");
            Assert.Equal("y", LookupAfterChange("new y")?.Path);

            // Saved as a new file beside it and renamed onto it.
            File.WriteAllText(RulesFile + ".tmp", "app\t^renamed (.*)$\n");
            File.Replace(RulesFile + ".tmp", RulesFile, null);
            Assert.Equal("z", LookupAfterChange("renamed z")?.Path);
        }

        [Fact]
        public void Jump_lists_give_the_most_recent_file_of_the_folder_as_the_name()
        {
            // On Unix, UserProfile comes from HOME, so pointing HOME at the test folder puts the
            // jump-list folder inside it; the finally block restores HOME for other tests.
            var home = Environment.GetEnvironmentVariable("HOME");
            try
            {
                Environment.SetEnvironmentVariable("HOME", _folder.Path);
                var recent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"AppData\Roaming\Microsoft\Windows\Recent\AutomaticDestinations");
                Directory.CreateDirectory(recent);
                var now = DateTimeOffset.UtcNow;
                // In the stub's text format: old.xlsx 5 minutes ago, new.xlsx 1 minute ago and
                // sub\deep.xlsx now. deep.xlsx is the newest but lies in a subfolder, so the
                // expected new.xlsx shows that only files directly in C:\Work count, and the
                // newest of those wins.
                File.WriteAllText(Path.Combine(recent, "app.automaticDestinations-ms"),
                    $"{now.AddMinutes(-5):o}\tC:\\Work\\old.xlsx\n{now.AddMinutes(-1):o}\tC:\\Work\\new.xlsx\n{now:o}\tC:\\Work\\sub\\deep.xlsx\n");
                _folder.File(RulesFile, "excel\t^(.*) - Excel$\n");
                // Turns on the jump-list retriever before the plugin loads.
                _host.AppSettings.Set("7214", "true");
                Load();

                var document = Lookup("excel", @"C:\Work - Excel");
                Assert.Equal(@"C:\Work", document.Path);
                Assert.Equal("new.xlsx", document.Name);

                // A folder that no jump list knows: the first answer is retried, the second passes the limit and is cached.
                var elsewhere = Lookup("excel", @"C:\Elsewhere - Excel");
                // With no jump-list entry for the folder, the name is the path taken from the
                // title.
                Assert.Equal(@"C:\Elsewhere", elsewhere.Name);
                var retried = Lookup("excel", @"C:\Elsewhere - Excel");
                Assert.NotSame(elsewhere, retried);
                Assert.Same(retried, Lookup("excel", @"C:\Elsewhere - Excel"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", home);
            }
        }
    }
}

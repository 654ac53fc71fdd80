/*
 * Runs the built migrator executable under mono against SQLite sample databases and checks what it
 * writes. The static Migrator class finds the executable, runs it with quoted arguments and
 * returns its exit code and output, builds a sample source from sample-source.sql, and queries
 * SQLite files with positional parameters. MigratedSample migrates one sample, and the class
 * fixture shares that one run with every MigratorTests test, each reading back one part of
 * ManicTimeCore.db or AppSettings.json. MigratorErrorTests builds its own folders for runs that
 * must fail, runs that take other arguments, and the command-line parser.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ManicTime.Client.Win.Migrator.CommandLineParsing;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Finkit.ManicTime.Shared.EntityHashes;
using Shared.Storage.Timelines.ChangeLogs;
using Xunit;

namespace Tests
{
    /// <summary>The migrator program run as a user runs it, on the sample source of stubs/SqlServerCe.</summary>
    static class Migrator
    {
        /// <summary>
        /// CodeBase is turned into a local path so the folder is the one the test assembly was
        /// loaded from.
        /// </summary>
        static readonly string TestDirectory = Path.GetDirectoryName(new Uri(typeof(Migrator).Assembly.CodeBase).LocalPath);

        /// <summary>
        /// The executable is found from the test output folder, so tests must run from a build
        /// tree.
        /// </summary>
        static string Exe
        {
            get
            {
                var root = new DirectoryInfo(TestDirectory);
                // Each loop step goes up one folder until it reaches the folder that holds
                // Parts.slnx, the repository root.
                while (!File.Exists(Path.Combine(root.FullName, "Parts.slnx")))
                    root = root.Parent;
                // The configuration folder is copied from the tests' own output path. For tests
                // running from bin/Release/net48 the parent folder's name is "Release", giving
                // 004_ManicTime/bin/Release/net48/Migrator.exe.
                return Path.Combine(root.FullName, "004_ManicTime", "bin", new DirectoryInfo(TestDirectory).Parent.Name, "net48", "Migrator.exe");
            }
        }

        public static (int ExitCode, string Output) Run(params string[] args)
        {
            // The executable path and each argument are wrapped in double quotes, so paths
            // containing spaces arrive as single arguments.
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
            };
            using (var process = Process.Start(start))
            {
                // Standard error is drained asynchronously while standard output is read to the
                // end. Reading both synchronously, one after the other, could block when the child
                // fills the pipe that is not being read.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The returned text is standard output followed by standard error, so a test can
                // look for a message on either stream.
                return (process.ExitCode, output + error.Result);
            }
        }

        public static string MakeSample(string folder, string fileName = "ManicTime.sdf", string password = null, string extraSql = null)
        {
            var file = Path.Combine(folder, fileName);
            // extraSql is appended to the sample script, so a test can change the sample before
            // the migrator sees it; null appends nothing.
            Execute(file, File.ReadAllText(Path.Combine(TestDirectory, "sample-source.sql")) + extraSql);
            if (password != null)
                Execute(file, "CREATE TABLE __sqlce_password (hash TEXT); INSERT INTO __sqlce_password VALUES (@hash);", SqlCeConnection.Hash(password));
            return file;
        }

        /// <summary>Runs the SQL with its values as parameters @hash, @name, ... in the order given.</summary>
        static SqliteCommand Command(SqliteConnection connection, string sql, object[] values)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            // Parameter names are taken in order of first appearance, and repeats are dropped, so
            // values bind by position. For "WHERE TimelineKey = @key AND EntityType = @type" the
            // first value binds to @key and the second to @type. A name used twice takes one
            // value.
            var names = System.Text.RegularExpressions.Regex.Matches(sql, @"@\w+").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).Distinct().ToArray();
            for (var i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue(names[i], values[i]);
            return command;
        }

        static void Execute(string file, string sql, params object[] values)
        {
            // No FailIfMissing here, so opening a path that does not exist creates the file, which
            // is how MakeSample starts a fresh sample.
            using (var connection = new SqliteConnection("Data Source=" + file))
            {
                connection.Open();
                using (var command = Command(connection, sql, values))
                    command.ExecuteNonQuery();
            }
        }

        public static List<object[]> Query(string file, string sql, params object[] values)
        {
            var rows = new List<object[]>();
            // FailIfMissing=True makes querying an absent database throw instead of quietly
            // creating an empty file.
            using (var connection = new SqliteConnection("Data Source=" + file + ";FailIfMissing=True"))
            {
                connection.Open();
                using (var command = Command(connection, sql, values))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        // Each row is copied into its own array, so rows stay valid after the
                        // reader and connection are closed.
                        reader.GetValues(row);
                        rows.Add(row);
                    }
            }
            return rows;
        }
    }

    /// <summary>One migration of the sample source, read back by the tests of each step.</summary>
    public sealed class MigratedSample : IDisposable
    {
        readonly TestFolder folder = new TestFolder();

        /// <summary>
        /// The source gets the default name ManicTime.sdf, so the run needs only the data-dir
        /// argument.
        /// </summary>
        public MigratedSample()
        {
            Migrator.MakeSample(folder.Path);
            (ExitCode, Output) = Migrator.Run("migrate", "data-dir", folder.Path);
        }

        public string DataPath => folder.Path;
        public int ExitCode { get; }
        public string Output { get; }
        public string CoreDatabase => Path.Combine(folder.Path, "ManicTimeCore.db");

        /// <summary>
        /// The Value column of every Document row with that name is parsed as JSON, in insertion
        /// order by Id.
        /// </summary>
        public JObject[] Documents(string name) =>
            Migrator.Query(CoreDatabase, "SELECT Value FROM Document WHERE Name = @name ORDER BY Id", name).Select(row => JObject.Parse((string)row[0])).ToArray();

        public void Dispose() => folder.Dispose();
    }

    /// <summary>
    /// xUnit creates the MigratedSample fixture once for this class, so every test here reads the
    /// same migrated folder.
    /// </summary>
    public class MigratorTests : IClassFixture<MigratedSample>
    {
        readonly MigratedSample sample;

        public MigratorTests(MigratedSample sample)
        {
            this.sample = sample;
            // The migrator's output is passed as the failure message, so a failed migration shows
            // its own report in every test.
            Assert.True(sample.ExitCode == 0, sample.Output);
        }

        /// <summary>A change-log item: a gzip-compressed JSON array of changes.</summary>
        static JArray ReadItem(byte[] content)
        {
            // DateParseHandling.None keeps date strings as text, so the time test can parse them
            // with DateTimeOffset and keep their offset.
            using (var reader = new StreamReader(new GZipStream(new MemoryStream(content), CompressionMode.Decompress)))
                return (JArray)JToken.ReadFrom(new JsonTextReader(reader) { DateParseHandling = DateParseHandling.None });
        }

        [Fact]
        public void Migrate_BacksUpTheSourceAndMovesTheTargetIntoPlace()
        {
            // The source is moved to a single timestamped .sdf.tmp backup under Work, and the
            // original name is freed.
            Assert.Single(Directory.GetFiles(Path.Combine(sample.DataPath, "Work"), "ManicTime_*.sdf.tmp"));
            Assert.False(File.Exists(Path.Combine(sample.DataPath, "ManicTime.sdf")));
            Assert.True(File.Exists(sample.CoreDatabase));
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(sample.DataPath, "AppSettings.json")));
            Assert.Equal("Sqlite", (string)settings["DatabaseProvider"]);
            Assert.Contains("ManicTimeCore_", (string)settings["ConnectionString"]);
            Assert.Equal("sample-user", (string)settings["25892"]);
            Assert.Contains("Migration finished", sample.Output);
        }

        [Fact]
        public void Settings_HoldServersTagShortcutsAndPinnedTags()
        {
            // Settings are migrated into a single Settings document, with its entries under
            // Values.
            var values = sample.Documents("Settings").Single()["Values"];
            Assert.Equal("http://localhost:8080/", (string)values["25693"]["Url"]);
            Assert.Equal("3f2b8c1e-5a4d-4e7f-9b6a-1c2d3e4f5a6b", (string)values["25693"]["Id"]);
            Assert.Equal("Yes", (string)values["25693"]["ApproveTagsType"]);
            Assert.Equal("9a8b7c6d-5e4f-4a3b-8c2d-1e0f9a8b7c6d", (string)values["25704"].Single()["Id"]);
            Assert.Equal("ComputerUsage_1", (string)values["25693"]["Timelines"][0]["Home"]);
            Assert.Equal("me.at.home", (string)values["25704"].Single()["Username"]);
            Assert.Equal(new[] { "Mockups", "Focus" }, values["TagShortcuts.Items"].Select(s => (string)s["Notes"]));
            Assert.Equal(new[] { "Project A", "Design" }, values["TagShortcuts.Items"][0]["Tags"].Select(t => (string)t));
            Assert.Equal(new[] { true, false }, values["PinnedTags.Tags"].Select(t => (bool)t["IsBillable"]));
        }

        [Fact]
        public void RecentSearches_AreKeyedToTheMigratedTimelines()
        {
            var searches = sample.Documents("RecentSearches").Single()["Searches"];
            // Each search is joined as text and key, so the order and the timeline each search
            // belongs to are checked together.
            Assert.Equal(new[] { "invoice:Document_2", "report:ComputerUsage_1" }, searches.Select(s => s["SearchText"] + ":" + s["TimelineKey"]));
        }

        [Fact]
        public void QuickBooksSettings_ArriveWithTheirValues()
        {
            var settings = sample.Documents("QuickBooksSettings").Single();
            Assert.Equal("qb-app", (string)settings["AppId"]);
            Assert.Equal(@"C:\Books\Company.qbw", (string)settings["CompanyFilePath"]);
            Assert.Equal("4", (string)settings["ClassId"]);
        }

        [Fact]
        public void TagSources_AndTheirCombinationListsUseTheNewIds()
        {
            var sources = sample.Documents("TagSourceInstance");
            Assert.Equal(new[] { "Jira issues", "CSV tags" }, sources.Select(s => (string)s["Name"]));
            // The combination lists are expected to carry the migrated instance id of the first
            // source in their Timestamp field.
            var jira = (string)sources[0]["TagSourceInstanceId"];
            var lists = sample.Documents("TagCombinationListDto");
            Assert.Equal(jira, (string)lists[0]["Timestamp"]);
            Assert.Equal(new[] { "Fix login", "Docs" }, lists[0]["TagCombinations"].Select(c => (string)c["Notes"]));
        }

        [Fact]
        public void Timesheets_AreSaved()
        {
            Assert.Equal(new[] { "Computer usage", "Documents" }, sample.Documents("Timesheet").Select(t => (string)t["Name"]));
        }

        [Fact]
        public void ActiveTagState_MapsOntoTheTargetTypes()
        {
            Assert.Equal("Stopwatch", (string)sample.Documents("LastActiveTagController").Single()["ControllerName"]);
            Assert.Equal("Weekly sync", (string)sample.Documents("LastStopwatchTag").Single()["Notes"]);
            Assert.Equal(new[] { "Short", "Long" }, sample.Documents("LastTimerDurations").Single()["DurationList"].Select(d => (string)d["Key"]));
            Assert.Equal("Coffee", (string)sample.Documents("LastPomodoroTag").Single()["BreakTag"]["Notes"]);
        }

        [Fact]
        public void StatisticsGroups_AreSaved()
        {
            // Seven documents are expected under this name.
            Assert.Equal(7, sample.Documents("26798").Length);
        }

        [Fact]
        public void Timelines_ChangeLogsHoldEveryActivityWithItsGroupAndTimes()
        {
            // Timeline keys come back in Id order.
            Assert.Equal(new[] { "ComputerUsage_1", "Document_2" }, Migrator.Query(sample.CoreDatabase, "SELECT Key FROM Timeline ORDER BY Id").Select(r => (string)r[0]));
            // Each content row holds one compressed array of changes. Flattening the rows in
            // ContentId order gives the whole change log of the timeline.
            var changes = Migrator.Query(sample.CoreDatabase, "SELECT Content FROM Content_Document_2 ORDER BY ContentId")
                .SelectMany(row => ReadItem((byte[])row[0])).ToArray();
            // The local function filters the flattened changes by the EntityType number of the
            // enum value.
            JToken[] OfType(EntityTypes type) => changes.Where(c => (int)c["EntityType"] == (int)type).ToArray();
            var groups = OfType(EntityTypes.Group).ToDictionary(c => (int)c["EntityId"], c => (string)c["Values"]["Name"]);
            var activities = OfType(EntityTypes.Activity).Select(c => c["Values"]).ToArray();
            // The keyed folders, then the folder tree's new folder once, though it holds two groups.
            Assert.Equal(new[] { "Web sites", "Files", "Reports" }, OfType(EntityTypes.Folder).Select(c => (string)c["Values"]["Name"]));
            Assert.Single(OfType(EntityTypes.GroupList));
            Assert.Equal(new[] { "example.org", "report.odt", "Reading", "notes.txt" }, activities.Select(a => (string)a["Name"]));
            // GroupId on an activity refers to the EntityId of a group change in the same log.
            Assert.Equal("report.odt", groups[(int)activities[1]["GroupId"]]);
            // The start time keeps its one-hour offset, which is why ReadItem leaves dates
            // unparsed.
            Assert.Equal(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.FromHours(1)), DateTimeOffset.Parse((string)activities[1]["StartTime"]));
            Assert.Equal("3", (string)activities[1]["Pages"]);

            // Each group is found by the hash of its own key field.
            var groupKeys = Migrator.Query(sample.CoreDatabase, "SELECT EntityId, Key FROM EntityKey WHERE TimelineKey = @key AND EntityType = @type", "Document_2", (int)EntityTypes.Group)
                .ToDictionary(r => Convert.ToInt32(r[0]), r => (string)r[1]);
            // Each group's stored Key is hashed with ToClientHashValue and compared with the
            // EntityKey row for its EntityId.
            foreach (var group in OfType(EntityTypes.Group))
                Assert.Equal(((string)group["Values"]["Key"]).ToClientHashValue().ToString(), groupKeys[(int)group["EntityId"]]);
            // The count makes sure EntityKey holds no group rows beyond the ones checked above.
            Assert.Equal(3, groupKeys.Count);

            // New content continues after the last migrated content row: the timeline's sequence holds its id.
            Assert.Equal(Migrator.Query(sample.CoreDatabase, "SELECT MAX(ContentId) FROM Content_Document_2").Single()[0],
                Migrator.Query(sample.CoreDatabase, "SELECT Value FROM Sequence WHERE instr(Name, @key) > 0", "Document_2").Single()[0]);
        }
    }

    public class MigratorErrorTests
    {
        [Fact]
        public void Migrate_KeepsASourceWithAnotherName()
        {
            using (var folder = new TestFolder())
            {
                Migrator.MakeSample(folder.Path, "Old.sdf");
                // Naming the source file directly lets the migration succeed while Old.sdf stays
                // where it was.
                Assert.Equal(0, Migrator.Run("migrate", "data-dir", folder.Path, "source-database-file", "Old.sdf").ExitCode);
                Assert.True(File.Exists(Path.Combine(folder.Path, "Old.sdf")));
                Assert.True(File.Exists(Path.Combine(folder.Path, "ManicTimeCore.db")));
            }
        }

        [Fact]
        public void Migrate_WithoutSourceDatabase_ReportsItAndFails()
        {
            using (var folder = new TestFolder())
            {
                // Without a sample the folder holds no ManicTime.sdf, and the run ends with exit
                // code 1.
                var (exitCode, output) = Migrator.Run("migrate", "data-dir", folder.Path);
                Assert.Equal(1, exitCode);
                Assert.Contains("ManicTime.sdf was not found.", output);
            }
        }

        [Fact]
        public void UnknownOrMissingCommand_Fails()
        {
            // The data-dir argument is valid here, so only the unknown command name can cause the
            // failure.
            var unknown = Migrator.Run("convert", "data-dir", Path.GetTempPath());
            Assert.Equal(1, unknown.ExitCode);
            Assert.Contains("Unknown command: convert", unknown.Output);
            var none = Migrator.Run();
            Assert.Equal(1, none.ExitCode);
            Assert.Contains("No command given", none.Output);
        }

        [Fact]
        public void Migrate_ProtectedSource_FailsWithAWrongPasswordAndMigratesWithTheRightOne()
        {
            using (var folder = new TestFolder())
            {
                Migrator.MakeSample(folder.Path, password: "secret");
                // A wrong password stops the run before ManicTimeCore.db is created.
                var (exitCode, output) = Migrator.Run("migrate", "data-dir", folder.Path, "password", "wrong");
                Assert.Equal(1, exitCode);
                Assert.Contains("password does not match", output);
                Assert.False(File.Exists(Path.Combine(folder.Path, "ManicTimeCore.db")));

                // The same folder then migrates with the right password, so the failed attempt
                // left the source usable.
                Assert.Equal(0, Migrator.Run("migrate", "data-dir", folder.Path, "password", "secret").ExitCode);
                Assert.True(File.Exists(Path.Combine(folder.Path, "ManicTimeCore.db")));
            }
        }

        [Fact]
        public void Migrate_ComputerUsageWithoutKeyedGroups_StopsTheMigration()
        {
            using (var folder = new TestFolder())
            {
                // Removing two group rows from the sample leaves computer usage without keyed
                // groups. The output names both missing keys, and the source stays while no target
                // is written.
                Migrator.MakeSample(folder.Path, extraSql: "DELETE FROM GROUPBASE WHERE ID IN (2, 4);");
                var (exitCode, output) = Migrator.Run("migrate", "data-dir", folder.Path);
                Assert.Equal(1, exitCode);
                Assert.Contains("ManicTime/Away", output);
                Assert.Contains("ManicTime/PowerOff", output);
                Assert.True(File.Exists(Path.Combine(folder.Path, "ManicTime.sdf")));
                Assert.False(File.Exists(Path.Combine(folder.Path, "ManicTimeCore.db")));
            }
        }

        [Fact]
        public void CommandLineParser_ReadsValuesAndFlagsOnceAndSkipsUnknownNames()
        {
            // The first argument is the command. "DATA-DIR" matches data-dir whatever its case and
            // takes the next argument, "/d". "profiler" is stored as a flag with an empty value.
            // The repeated data-dir keeps its first value. "password" comes last with nothing
            // after it and is not stored. That leaves exactly two entries.
            var result = CommandLineParser.Parse(new[] { "migrate", "DATA-DIR", "/d", "verbose", "profiler", "data-dir", "/other", "password" }, CommandLineParameters.All);
            Assert.Equal("migrate", result.Command);
            Assert.Equal("/d", result.Parameters["data-dir"]);
            Assert.Equal("", result.Parameters["profiler"]);
            Assert.False(result.Parameters.ContainsKey("password"));
            Assert.Equal(2, result.Parameters.Count);
            // With no arguments at all, the parser returns null instead of an empty result.
            Assert.Null(CommandLineParser.Parse(new string[0], CommandLineParameters.All));
        }
    }
}

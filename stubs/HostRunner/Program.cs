/*
 * Stand-in for the desktop client's part in running a plug-in: it loads a plug-in assembly,
 * constructs each of its [Plugin] classes with the stand-in services, and runs one registered job
 * from the command line, printing the result.
 *
 *   HostRunner.exe document --plugin <assembly> --process <name> --title <window title>
 *                  [--process-id <n>] [--data-dir <dir>] [--setting <key>=<value>]...
 *
 * Without --title it reads lines "<process name><TAB><window title>" from standard input and
 * looks up one document a line, as the tracker asks again while windows change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.DocumentTracking;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace HostRunner
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || (args[0] != "document" && args[0] != "timeline"))
            {
                Console.Error.WriteLine("usage: HostRunner.exe document --plugin <assembly> [--process <name> --title <title>] [--process-id <n>] [--data-dir <dir>] [--setting <key>=<value>]...");
                Console.Error.WriteLine("       HostRunner.exe timeline --plugin <assembly> --from <date> --to <date> [--job dayview|fetch] [--data-dir <dir>] [--setting <key>=<value>]... [--property <timeline property>=<value>]... [--edit yes] [--username <name> --password <password>]");
                return 1;
            }
            var options = ParseOptions(args.Skip(1).ToArray(), out var settings, out var properties);
            var host = new Host(Path.GetFullPath(options["plugin"]), options.TryGetValue("data-dir", out var dataDir) ? dataDir : Path.Combine(Path.GetTempPath(), "HostRunner"));
            foreach (var setting in settings)
                host.AppSettings.Set(setting.Key, setting.Value);
            var plugins = host.LoadPlugins();
            try
            {
                if (args[0] == "timeline")
                    return RunTimelineJob(host, options, properties);
                var processId = options.TryGetValue("process-id", out var id) ? int.Parse(id) : 1;
                if (options.ContainsKey("title"))
                    PrintDocument(host, options["process"], options["title"], processId);
                else
                    for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
                    {
                        var parts = line.Split(new[] { '\t' }, 2);
                        PrintDocument(host, parts[0], parts.Length > 1 ? parts[1] : "", processId);
                    }
                return 0;
            }
            finally
            {
                foreach (var plugin in plugins.OfType<IDisposable>())
                    plugin.Dispose();
            }
        }

        static void PrintDocument(Host host, string processName, string windowTitle, int processId)
        {
            var application = new ApplicationInfo { ProcessName = processName, WindowTitle = windowTitle, ProcessId = processId };
            var document = host.Services.GetAll<IDocumentRetreiver>().Select(r => r.GetDocument(application)).FirstOrDefault(d => d != null);
            Console.WriteLine(document != null ? "document: " + document : "document: none");
        }

        /// <summary>
        /// Prints what the plug-in registered, then creates a timeline of each registered type and
        /// runs its day-view load (or its activity fetcher) for the range, printing the activities.
        /// </summary>
        static int RunTimelineJob(Host host, Dictionary<string, string> options, List<KeyValuePair<string, string>> properties)
        {
            var registry = host.Timelines;
            foreach (var type in registry.TimelineTypes.Values)
                Console.WriteLine($"timeline type: {type.TypeName} ({type.GetDisplayName()}), plug-in {type.PluginName}, read-only: {type.IsReadOnly}");
            foreach (var source in registry.SourceTypes.Values)
                Console.WriteLine($"source type: {source.Name} ({source.GetDisplayName()}), order {source.Order}");
            foreach (var setup in registry.ApplicationSetups)
                Console.WriteLine($"application setup: {setup.SourceType.Name} ({setup.GetTitle()})");
            foreach (var name in registry.DayViewLoaders.Keys.Union(registry.SourceEditors.Keys).Union(registry.ActivityFetchers.Keys))
                Console.WriteLine($"source {name}: day-view loader {registry.DayViewLoaders.GetValueOrDefault(name)?.GetType().Name}, " +
                                  $"editor {(registry.SourceEditors.ContainsKey(name) ? "yes" : "no")}, activity fetcher {registry.ActivityFetchers.GetValueOrDefault(name)?.GetType().Name}");

            var from = DateTime.Parse(options["from"], System.Globalization.CultureInfo.InvariantCulture);
            var to = DateTime.Parse(options["to"], System.Globalization.CultureInfo.InvariantCulture);
            var fetch = options.TryGetValue("job", out var job) && job == "fetch";
            var failed = false;
            foreach (var typeName in registry.TimelineFactories.Keys)
            {
                var timeline = registry.CreateTimeline(typeName, null);
                foreach (var property in properties)
                    Host.SetProperty(timeline, property.Key, property.Value);
                if (options.TryGetValue("username", out var userName))
                    host.StoreCredentials(timeline, userName, options["password"]);
                if (options.ContainsKey("edit"))
                    host.OpenEditor(typeName, timeline);
                try
                {
                    var activities = fetch
                        ? registry.ActivityFetchers[typeName].Enumerate(timeline, DateTimeHelper.ToDayNumber(from), DateTimeHelper.ToDayNumber(to), null, false).ToArray()
                        : host.LoadDayView(typeName, timeline, from, to);
                    Console.WriteLine($"{(fetch ? "fetched" : "day view")} {typeName}: {activities.Length} activities");
                    foreach (var activity in activities)
                        Console.WriteLine("  " + activity);
                }
                catch (Exception e)
                {
                    failed = true;
                    Console.WriteLine($"{(fetch ? "fetch" : "day-view load")} {typeName} failed: {e.GetBaseException().Message}");
                }
            }
            return failed ? 2 : 0;
        }

        static Dictionary<string, string> ParseOptions(string[] args, out List<KeyValuePair<string, string>> settings, out List<KeyValuePair<string, string>> properties)
        {
            var options = new Dictionary<string, string>();
            settings = new List<KeyValuePair<string, string>>();
            properties = new List<KeyValuePair<string, string>>();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                var name = args[i].TrimStart('-');
                if (name == "setting" || name == "property")
                {
                    var parts = args[i + 1].Split(new[] { '=' }, 2);
                    (name == "setting" ? settings : properties).Add(new KeyValuePair<string, string>(parts[0], parts.Length > 1 ? parts[1] : null));
                }
                else
                    options[name] = args[i + 1];
            }
            return options;
        }
    }

    /// <summary>
    /// The host's side of a plug-in: its context and folders under the data folder, the app
    /// settings, the service registry, and the construction of its [Plugin] classes.
    /// </summary>
    public class Host
    {
        readonly string _assemblyPath;

        public Host(string assemblyPath, string dataDirectory)
        {
            _assemblyPath = assemblyPath;
            var name = Path.GetFileNameWithoutExtension(assemblyPath);
            AppSettings = new GlobalAppSettings(dataDirectory);
            Context = new PluginContext
            {
                PluginId = name,
                PluginName = name,
                PluginDirectory = Path.Combine(dataDirectory, "Plugins", name),
                UserSettingsDirectory = Path.Combine(dataDirectory, "PluginSettings", name)
            };
            Directory.CreateDirectory(Context.PluginDirectory);
        }

        public GlobalAppSettings AppSettings { get; }
        public PluginContext Context { get; }
        public ServiceRegistry Services { get; } = new ServiceRegistry();

        public TimelineRegistry Timelines { get; } = new TimelineRegistry();
        public PasswordEncryptor PasswordEncryptor { get; } = new PasswordEncryptor();

        public List<object> LoadPlugins()
        {
            var builder = new ObjectBuilder(new object[] { AppSettings, Services, Context, Timelines, new Translator(), PasswordEncryptor });
            Type[] types;
            try
            {
                types = Assembly.LoadFrom(_assemblyPath).GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that need WPF do not load here; the others still do.
                types = e.Types.Where(t => t != null).ToArray();
            }
            return types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null).Select(builder.Build).ToList();
        }

        /// <summary>
        /// Sets a stored property of a timeline, as the host does when it reads a timeline back:
        /// a list of text is given comma-separated.
        /// </summary>
        public static void SetProperty(Timeline timeline, string name, string value)
        {
            var property = timeline.GetType().GetProperty(name) ?? throw new ArgumentException("The timeline has no property " + name);
            property.SetValue(timeline, property.PropertyType.IsArray
                ? ToArray(value.Split(','), property.PropertyType.GetElementType())
                : Convert.ChangeType(value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
        }

        static Array ToArray(string[] values, Type elementType)
        {
            var array = Array.CreateInstance(elementType, values.Length);
            for (var i = 0; i < values.Length; i++)
                array.SetValue(Convert.ChangeType(values[i], elementType, System.Globalization.CultureInfo.InvariantCulture), i);
            return array;
        }

        /// <summary>Stored credentials as the old wizard left them: the user name, and the password encrypted.</summary>
        public void StoreCredentials(Timeline timeline, string userName, string password)
        {
            timeline.Descriptor["username"] = userName;
            timeline.Descriptor["password"] = PasswordEncryptor.Encrypt(password);
        }

        /// <summary>
        /// Opens the timeline in its registered editor, as the host does when the user edits it:
        /// the editor's page loads with the timeline as the edited one.
        /// </summary>
        public void OpenEditor(string typeName, Timeline timeline)
        {
            var editor = (WizardModel<TimelineEditorWizardState>)Timelines.SourceEditors[typeName]();
            editor.State = new TimelineEditorWizardState { EditedTimeline = timeline };
            editor.OnViewLoaded(false);
        }

        /// <summary>Runs the registered day-view loader for one timeline and waits for its callback.</summary>
        public Activity[] LoadDayView(string typeName, Timeline timeline, DateTime from, DateTime to)
        {
            var done = new System.Threading.ManualResetEventSlim();
            Dictionary<Timeline, DayViewLoadResult> results = null;
            Exception error = null;
            Timelines.DayViewLoaders[typeName].BeginLoad(new Dictionary<Timeline, object> { { timeline, null } }, from, to, (r, e) =>
            {
                results = r;
                error = e;
                done.Set();
            });
            done.Wait();
            if (error != null)
                throw error;
            return results[timeline].Activities;
        }
    }
}

/*
 * Stand-in for the desktop client's part in running a plug-in: it loads a plug-in assembly,
 * constructs each of its [Plugin] classes with the stand-in services, and runs one registered job
 * from the command line, printing the result.
 *
 *   HostRunner.exe document --plugin <assembly> --process <name> --title <window title>
 *                  [--process-id <n>] [--data-dir <dir>] [--setting <key>=<value>]...
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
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
            if (args.Length == 0 || args[0] != "document")
            {
                Console.Error.WriteLine("usage: HostRunner.exe document --plugin <assembly> --process <name> --title <title> [--process-id <n>] [--data-dir <dir>] [--setting <key>=<value>]");
                return 1;
            }
            var options = ParseOptions(args.Skip(1).ToArray(), out var settings);
            var host = new Host(Path.GetFullPath(options["plugin"]), options.TryGetValue("data-dir", out var dataDir) ? dataDir : Path.Combine(Path.GetTempPath(), "HostRunner"));
            foreach (var setting in settings)
                host.AppSettings.Set(setting.Key, setting.Value);
            var plugins = host.LoadPlugins();
            try
            {
                var application = new ApplicationInfo
                {
                    ProcessName = options["process"],
                    WindowTitle = options["title"],
                    ProcessId = options.TryGetValue("process-id", out var id) ? int.Parse(id) : 1
                };
                var document = host.Services.GetAll<IDocumentRetreiver>().Select(r => r.GetDocument(application)).FirstOrDefault(d => d != null);
                Console.WriteLine(document != null ? "document: " + document : "document: none");
                return 0;
            }
            finally
            {
                foreach (var plugin in plugins.OfType<IDisposable>())
                    plugin.Dispose();
            }
        }

        static Dictionary<string, string> ParseOptions(string[] args, out List<KeyValuePair<string, string>> settings)
        {
            var options = new Dictionary<string, string>();
            settings = new List<KeyValuePair<string, string>>();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                var name = args[i].TrimStart('-');
                if (name == "setting")
                {
                    var parts = args[i + 1].Split(new[] { '=' }, 2);
                    settings.Add(new KeyValuePair<string, string>(parts[0], parts.Length > 1 ? parts[1] : null));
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

        object[] Instances => new object[] { AppSettings, Services, Context };

        public List<object> LoadPlugins() =>
            Assembly.LoadFrom(_assemblyPath).GetTypes()
                .Where(t => t.GetCustomAttribute<PluginAttribute>() != null)
                .Select(Construct)
                .ToList();

        object Construct(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var arguments = constructor.GetParameters()
                .Select(p => Instances.FirstOrDefault(p.ParameterType.IsInstanceOfType)
                             ?? throw new InvalidOperationException("The host has no service of type " + p.ParameterType))
                .ToArray();
            return constructor.Invoke(arguments);
        }
    }
}

/*
 * Stand-in for the desktop client's plug-in API: the [Plugin] mark, the plug-in's context with its
 * folders, the service registry that keeps what plug-ins register, and the plug-in helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared.Plugins;

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public interface IServiceRegistry
    {
        void RegisterInstance<T>(T instance);
    }

    public class PluginContext
    {
        public string PluginId { get; set; }
        public string PluginName { get; set; }
        /// <summary>Where the plug-in's assembly and shared templates lie.</summary>
        public string PluginDirectory { get; set; }
        /// <summary>Where the host keeps the user's own files for this plug-in.</summary>
        public string UserSettingsDirectory { get; set; }
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class ServiceRegistry : IServiceRegistry
    {
        readonly List<KeyValuePair<Type, object>> _registrations = new List<KeyValuePair<Type, object>>();

        public IReadOnlyList<KeyValuePair<Type, object>> Registrations => _registrations;

        public void RegisterInstance<T>(T instance) => _registrations.Add(new KeyValuePair<Type, object>(typeof(T), instance));

        public IEnumerable<T> GetAll<T>()
        {
            foreach (var registration in _registrations)
                if (registration.Key == typeof(T))
                    yield return (T)registration.Value;
        }
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public static class PluginHelpers
    {
        public static string PluginsUserSettingsFilesPath(PluginContext context) => context.UserSettingsDirectory;

        public static string SharedTemplatePath(PluginContext context) => context.PluginDirectory;

        /// <summary>Releases what the plug-in holds, as the host does when it unloads one.</summary>
        public static void UnloadPlugin(object plugin) => (plugin as IDisposable)?.Dispose();

        /// <summary>There is no process handle here: the process id stands for it.</summary>
        public static IntPtr ProcessHandle(ApplicationInfo application) => new IntPtr(application.ProcessId);
    }
}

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

        /// <summary>Registers one instance of T, built by the host when it is first asked for.</summary>
        void RegisterInstance<T>();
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

        public void RegisterInstance<T>(T instance) => _registrations.Add(new KeyValuePair<Type, object>(typeof(T), instance));

        public void RegisterInstance<T>() => _registrations.Add(new KeyValuePair<Type, object>(typeof(T), null));

        /// <summary>The instance registered for the type; one registered without an instance is built once.</summary>
        public object Resolve(Type type, Func<Type, object> build)
        {
            var index = _registrations.FindLastIndex(r => r.Key == type);
            if (index < 0)
                return null;
            if (_registrations[index].Value == null)
                _registrations[index] = new KeyValuePair<Type, object>(type, build(type));
            return _registrations[index].Value;
        }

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

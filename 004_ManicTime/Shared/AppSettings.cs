using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        string DataPath { get; }

        bool TryGetValue(string key, out string value);
    }

    public static class GlobalAppSettingsSnapshotExtensions
    {
        /// <summary>A missing key gives the type's default value.</summary>
        public static T Get<T>(this IGlobalAppSettingsSnapshot snapshot, string key)
        {
            if (!snapshot.TryGetValue(key, out var value) || value == null)
                return default(T);
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }
    }

    /// <summary>
    /// The application's settings: a data folder and named values. Subscribers hear of every
    /// change with the settings as they stand after it.
    /// </summary>
    public class GlobalAppSettings : IGlobalAppSettingsSnapshot
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        event Action<IGlobalAppSettingsSnapshot> Changed;

        public GlobalAppSettings(string dataPath)
        {
            DataPath = dataPath;
        }

        public string DataPath { get; }

        public IGlobalAppSettingsSnapshot Snapshot => this;

        public IGlobalAppSettingsSnapshot GetSnapshot() => this;

        public bool TryGetValue(string key, out string value)
        {
            lock (_values)
                return _values.TryGetValue(key, out value);
        }

        public void Set(string key, string value)
        {
            lock (_values)
                _values[key] = value;
            Changed?.Invoke(this);
        }

        /// <summary>
        /// Calls the handler on each change; an exception of the handler is logged and the other
        /// subscribers still hear of the change. Disposing the result ends the subscription.
        /// </summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> handler)
        {
            Action<IGlobalAppSettingsSnapshot> safe = s =>
            {
                try { handler(s); }
                catch (Exception e) { ExceptionLogger.Log(e); }
            };
            Changed += safe;
            return new Subscription(() => Changed -= safe);
        }

        class Subscription : IDisposable
        {
            Action _end;
            public Subscription(Action end) { _end = end; }
            public void Dispose() { _end?.Invoke(); _end = null; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        string DataPath { get; }

        bool TryGetValue(string key, out string value);
    }

    /// <summary>The names of the settings that the programs read.</summary>
    public class GlobalAppSettingKey
    {
        public static readonly GlobalAppSettingKey DatabaseFileName = new GlobalAppSettingKey("DatabaseFileName");
        public static readonly GlobalAppSettingKey DatabasePassword = new GlobalAppSettingKey("DatabasePassword");
        public static readonly GlobalAppSettingKey DatabaseProvider = new GlobalAppSettingKey("DatabaseProvider");
        public static readonly GlobalAppSettingKey ConnectionString = new GlobalAppSettingKey("ConnectionString");
        public static readonly GlobalAppSettingKey WorkDirectory = new GlobalAppSettingKey("WorkDirectory");

        GlobalAppSettingKey(string key) => Key = key;

        public string Key { get; }
    }

    public static class GlobalAppSettingsSnapshotExtensions
    {
        public static object GetValueOrNull(this IGlobalAppSettingsSnapshot snapshot, string key) =>
            snapshot.TryGetValue(key, out var value) ? value : null;

        /// <summary>The databases lie in the data folder.</summary>
        public static string GetDatabasesDirectoryPath(this IGlobalAppSettingsSnapshot snapshot) => snapshot.DataPath;

        /// <summary>The work folder: the setting, else "Work" in the data folder.</summary>
        public static string GetWorkDirectoryPath(this IGlobalAppSettingsSnapshot snapshot) =>
            (string)snapshot.GetValueOrNull(GlobalAppSettingKey.WorkDirectory.Key) ?? Path.Combine(snapshot.DataPath, "Work");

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
        Dictionary<string, string> _values;
        Dictionary<string, string> _saved = new Dictionary<string, string>();
        event Action<IGlobalAppSettingsSnapshot> Changed;

        public GlobalAppSettings(string dataPath)
        {
            DataPath = dataPath;
            if (File.Exists(FilePath))
                using (var stream = File.OpenRead(FilePath))
                    _saved = (Dictionary<string, string>)Serializer.ReadObject(stream);
            _values = new Dictionary<string, string>(_saved);
        }

        /// <summary>Where saved settings are kept: in the data folder.</summary>
        public string FilePath => Path.Combine(DataPath ?? "", "AppSettings.json");

        static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(Dictionary<string, string>),
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

        public string DataPath { get; }

        public IGlobalAppSettingsSnapshot Snapshot => this;

        public IGlobalAppSettingsSnapshot GetSnapshot() => this;

        public bool TryGetValue(string key, out string value)
        {
            lock (_values)
                return _values.TryGetValue(key, out value);
        }

        /// <summary>A value for this run only (the settings file keeps what updaters save).</summary>
        public void Set(string key, string value)
        {
            lock (_values)
                _values[key] = value;
            Changed?.Invoke(this);
        }

        /// <summary>Changes made through the updater take effect, and are kept in the settings file, on save.</summary>
        public Task<GlobalAppSettingsUpdater> GetGlobalAppSettingsUpdaterAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new GlobalAppSettingsUpdater(this));

        internal void Save(IDictionary<string, string> changes)
        {
            lock (_values)
            {
                foreach (var change in changes)
                    _values[change.Key] = _saved[change.Key] = change.Value;
                Directory.CreateDirectory(DataPath);
                using (var stream = File.Create(FilePath))
                    Serializer.WriteObject(stream, _saved);
            }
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

    public class GlobalAppSettingsUpdater : IDisposable
    {
        readonly GlobalAppSettings _settings;
        readonly Dictionary<string, string> _changes = new Dictionary<string, string>();

        internal GlobalAppSettingsUpdater(GlobalAppSettings settings) => _settings = settings;

        public void SetString(string key, string value) => _changes[key] = value;

        public Task SaveAsync(CancellationToken cancellationToken)
        {
            _settings.Save(_changes);
            _changes.Clear();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}

/*
 * Holds immutable setting values and saves them as a "Settings" document. DynamicSettings.Set
 * returns a changed copy. MemorySettingsSource holds the current set and lets subclasses replace
 * it through Update. SettingsDatabase registers DynamicSettings with no id getter, so every save
 * inserts a new document with the next sequence id.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace Finkit.ManicTime.Shared
{
    /// <summary>An immutable set of named setting values; each change gives a new set.</summary>
    public class DynamicSettings
    {
        public IReadOnlyDictionary<string, object> Values { get; }

        public DynamicSettings() : this(new Dictionary<string, object>())
        {
        }

        DynamicSettings(Dictionary<string, object> values)
        {
            Values = values;
        }

        /// <summary>
        /// Copies the whole dictionary, so earlier instances never change and a repeated key is
        /// overwritten in the copy. The cast holds because the constructor is only ever given a
        /// Dictionary.
        /// </summary>
        public DynamicSettings Set(string key, object value) =>
            new DynamicSettings(new Dictionary<string, object>((IDictionary<string, object>)Values) { [key] = value });
    }

    public class MemorySettingsSource
    {
        public DynamicSettings Settings { get; private set; }

        public MemorySettingsSource(DynamicSettings settings)
        {
            Settings = settings;
        }

        protected void Update(DynamicSettings settings) => Settings = settings;
    }

    public interface IDynamicSettingsSourceUpdater
    {
        Task UpdateAsync(DynamicSettings settings, CancellationToken cancellationToken);
    }
}

namespace Shared.Storage.AppSettings
{
    using Finkit.ManicTime.Shared;

    /// <summary>The user's settings, one document of values.</summary>
    public class SettingsDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public SettingsDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            // Replaces any earlier DynamicSettings configuration in the shared document database.
            _documentDatabase.Configure(DocumentConfiguration.Create<DynamicSettings>().WithName("Settings"));
        }

        /// <summary>
        /// Always inserts a new row rather than updating one. The settings come back unchanged
        /// because no metadata setter is configured.
        /// </summary>
        public Task<DynamicSettings> SaveAsync(DynamicSettings settings, CancellationToken cancellationToken) =>
            _documentDatabase.CreateAsync(settings, cancellationToken);
    }
}

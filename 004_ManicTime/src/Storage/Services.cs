/*
 * Holds two startup services and a file-name helper. StorageConfigurationService fails startup
 * unless the settings name the "Sqlite" provider and a connection string. That check matters
 * because the SQLite provider throws when the connection string is missing.
 * DatabaseInitializationService then creates the Sequence, Document and DatabaseInfo tables in one
 * committed transaction. TempFileHandler builds file names that carry a per-run time stamp.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Infrastructure.ConsoleWriting;
using Shared.Storage.Databases;
using Shared.Storage.Sqlite;

namespace Shared.Storage
{
    /// <summary>Checks that the app settings name a SQLite target database, as the configuration step left them.</summary>
    public class StorageConfigurationService : IStartupService
    {
        private readonly GlobalAppSettings _appSettings;

        public StorageConfigurationService(GlobalAppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            var snapshot = _appSettings.GetSnapshot();
            var provider = snapshot.GetValueOrNull(GlobalAppSettingKey.DatabaseProvider.Key)?.ToString();
            // The provider name is compared case-sensitively. A missing connection string is
            // reported with the same "Unsupported database provider" message.
            if (provider != "Sqlite" || snapshot.GetValueOrNull(GlobalAppSettingKey.ConnectionString.Key) == null)
            {
                MigratorConsoleWriter.Write(new ConsoleEntry.Error("Unsupported database provider: " + provider));
                return Task.FromResult(StartupServiceStartResult.Failed);
            }
            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.FromResult(true);
    }
}

namespace Shared.Storage.DatabaseInitialization
{
    /// <summary>Creates the target database and its shared tables.</summary>
    public class DatabaseInitializationService : IStartupService
    {
        /// <summary>
        /// Each table is created only if it does not exist, so a rerun keeps existing data. The
        /// (Name, Id) key of Document is what rejects duplicate document ids.
        /// </summary>
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS Sequence (Name TEXT PRIMARY KEY, Value INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS Document (Name TEXT NOT NULL, Id INTEGER NOT NULL, SearchKey TEXT, ForeignKey TEXT, Timestamp TEXT, UpdatedUtcTime TEXT, Value TEXT NOT NULL, PRIMARY KEY (Name, Id));
CREATE TABLE IF NOT EXISTS DatabaseInfo (Name TEXT PRIMARY KEY, Value TEXT);";

        private readonly ISqliteDatabaseProvider _databaseProvider;

        public DatabaseInitializationService(ISqliteDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            using (var transaction = await Database.Create(_databaseProvider, null).BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The whole schema is sent as one command text with no parameters.
                await transaction.ExecuteNonQueryAsync(Schema, null, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }
            return StartupServiceStartResult.Success;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.FromResult(true);
    }
}

namespace ManicTime.Client.Win.Migrator
{
    /// <summary>Names for the files that a run keeps aside, unique to the run.</summary>
    public class TempFileHandler
    {
        /// <summary>
        /// Fixed when the handler is created, in local time to the second, so every name from one
        /// handler shares the same stamp.
        /// </summary>
        private readonly string _stamp = DateTime.Now.ToString("yyyyMMddHHmmss");

        /// <summary>
        /// The directory part is dropped. "C:\data\a.db" becomes "a_" plus the stamp plus ".db".
        /// </summary>
        public string GetTempFileName(string fileName) =>
            Path.GetFileNameWithoutExtension(fileName) + "_" + _stamp + Path.GetExtension(fileName);
    }
}

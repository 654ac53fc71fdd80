/*
 * Prepares a migration run. It reads the source database path and password from the global
 * settings, checks the password, and puts a MigrateConfiguration into the shared Autofac
 * container. It then copies the source into the work directory with progress reporting and points
 * the settings at a new Sqlite file in that directory. StopAsync later moves that Sqlite file into
 * the databases directory and, if the default file name is in use, deletes the source, but only
 * when MigrationResult.Completed is set. The path fields filled in StartAsync are read in
 * StopAsync, so StartAsync must run first.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Infrastructure;
using ManicTime.Client.Win.Migrator.Infrastructure.ConsoleWriting;
using Shared.Storage.Sqlite;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate
{
	public class MigrateConfigurationStartupService : IStartupService
	{
		/// <summary>
		/// Fallback source file name used when the DatabaseFileName setting is absent.
		/// </summary>
		private const string DatabaseFileName = "ManicTime.sdf";
		/// <summary>
		/// Name the migrated Sqlite file gets once StopAsync moves it out of the work directory.
		/// </summary>
		private const string DatabaseCoreFileName = "ManicTimeCore.db";

		private readonly GlobalAppSettings _appSettings;
		private readonly ISqliteConnectionStringFactory _sqliteConnectionStringFactory;
		private readonly IContainer _container;
		private readonly ProgressReport _progressReport;
		private readonly TempFileHandler _tempFileHandler;

		private string _databaseFilePath;
		private string _databaseCoreFilePath;
		/// <summary>
		/// Backup copy of the source in the work directory, overwritten on each run.
		/// </summary>
		private string _preservedDatabaseFilePath;
		private string _databasePassword;
		/// <summary>
		/// Sqlite file that receives the migrated data; a leftover from an earlier run is deleted
		/// before the connection string is built.
		/// </summary>
		private string _preservedDatabaseCoreFilePath;

		public MigrateConfigurationStartupService(GlobalAppSettings appSettings, ISqliteConnectionStringFactory sqliteConnectionStringFactory,
			IContainer container, ProgressReport progressReport, TempFileHandler tempFileHandler)
		{
			_appSettings = appSettings;
			_sqliteConnectionStringFactory = sqliteConnectionStringFactory;
			_container = container;
			_progressReport = progressReport;
			_tempFileHandler = tempFileHandler;
		}

		public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			var snapshot = _appSettings.GetSnapshot();

			var databaseFileName = snapshot.GetValueOrNull(GlobalAppSettingKey.DatabaseFileName.Key)?.ToString() ?? DatabaseFileName;

			_databaseFilePath = Path.Combine(snapshot.GetDatabasesDirectoryPath(), databaseFileName);
			_preservedDatabaseFilePath = Path.Combine(snapshot.GetWorkDirectoryPath(), GetTempFileName(databaseFileName));
			_databaseCoreFilePath = Path.Combine(snapshot.GetDatabasesDirectoryPath(), DatabaseCoreFileName);
			_preservedDatabaseCoreFilePath = Path.Combine(snapshot.GetWorkDirectoryPath(), GetTempFileName(DatabaseCoreFileName));
			// Null when no password is stored; it is passed unchanged to the source reader.
			_databasePassword = snapshot.GetValueOrNull(GlobalAppSettingKey.DatabasePassword.Key)?.ToString();

			if (!File.Exists(_databaseFilePath))
			{
				MigratorConsoleWriter.Write(new ConsoleEntry.Error(string.Concat("Database ", _databaseFilePath, " was not found.")));
				return StartupServiceStartResult.Failed;
			}

			var migrateConfiguration = new MigrateConfiguration(_databaseFilePath, _databasePassword);
			// Runs before anything is copied or any setting changes, so a failing check leaves
			// files and settings as they were.
			ValidateSourceDatabase(migrateConfiguration, cancellationToken);

			var builder = new ContainerBuilder();
			builder.RegisterInstance(migrateConfiguration);
			// Update adds the configuration to the already built container, so services resolved
			// later can take it as a dependency.
			builder.Update(_container);

			MigratorConsoleWriter.Write(new ConsoleEntry.Info("Migrating database"));
			using (TraceScope.Begin("Backup source", null))
			{
				// The backup gets the progress share the migration leaves free; for example, if
				// MaxProgressPercent were 80, the copy would cover 20 percent, scaled by the
				// source file's length in bytes.
				var progressReporter = _progressReport.GetReporter(new FileInfo(_databaseFilePath).Length, 100 - MigrationStartupService.MaxProgressPercent);

				if (!Directory.Exists(snapshot.GetWorkDirectoryPath()))
				{
					Directory.CreateDirectory(snapshot.GetWorkDirectoryPath());
				}

				await FileHelper.CopyAsync(_databaseFilePath, _preservedDatabaseFilePath, true, progressReporter, cancellationToken).ConfigureAwait(false);
			}
			// Checked again so the settings are not switched to Sqlite after a cancelled copy.
			cancellationToken.ThrowIfCancellationRequested();

			if (File.Exists(_preservedDatabaseCoreFilePath))
			{
				File.Delete(_preservedDatabaseCoreFilePath);
			}

			var connectionString = _sqliteConnectionStringFactory.Create(_preservedDatabaseCoreFilePath, "", true);

			// Points the global settings at the work-directory Sqlite file, not the final path;
			// StopAsync moves it into place only after a completed migration.
			using (var appSettingsUpdater = await _appSettings.GetGlobalAppSettingsUpdaterAsync(CancellationToken.None).ConfigureAwait(false))
			{
				appSettingsUpdater.SetString(GlobalAppSettingKey.DatabaseProvider.Key, "Sqlite");
				appSettingsUpdater.SetString(GlobalAppSettingKey.ConnectionString.Key, connectionString);
				await appSettingsUpdater.SaveAsync(cancellationToken).ConfigureAwait(false);
			}

			return StartupServiceStartResult.Success;
		}

		private void ValidateSourceDatabase(MigrateConfiguration migrateConfiguration, CancellationToken cancellationToken)
		{
			new SourceDatabaseReader(migrateConfiguration.SourceDatabasePath, migrateConfiguration.DatabasePassword).AssertPassword(cancellationToken);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			// When the migration did not complete, the Sqlite work file and the source backup are
			// left where they are and only progress is closed.
			if (MigrationResult.Completed)
			{
				var snapshot = _appSettings.GetSnapshot();
				MigratorConsoleWriter.Write(new ConsoleEntry.Info("Moving migrated database"));
				// The two-argument File.Move throws if a ManicTimeCore.db already exists in the
				// databases directory.
				File.Move(_preservedDatabaseCoreFilePath, _databaseCoreFilePath);

				// The source is deleted only when no custom file name is set, meaning the setting
				// is null or empty; a source with a custom name is kept.
				var isDefaultDatabaseFileName = string.IsNullOrEmpty((string)snapshot.GetValueOrNull(GlobalAppSettingKey.DatabaseFileName.Key));
				if (isDefaultDatabaseFileName)
				{
					MigratorConsoleWriter.Write(new ConsoleEntry.Info("Deleting source database"));
					File.Delete(_databaseFilePath);
				}
				MigratorConsoleWriter.Write(new ConsoleEntry.Info("Migration finished"));
			}

			// Reported whether or not the migration completed.
			_progressReport.ReportCompleted();
			return Task.FromResult(true);
		}

		private string GetTempFileName(string fileName)
		{
			// The handler's name for the file gets .tmp appended, so the work copies can't clash
			// with the real database names.
			return string.Concat(_tempFileHandler.GetTempFileName(fileName), ".tmp");
		}
	}
}

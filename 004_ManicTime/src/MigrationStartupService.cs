/*
 * Prepares a migration of data from a source database into target storage, and runs as a startup
 * service. The constructor keeps the target databases, settings and services it is given. It also
 * builds an SQL database handle from the DeviceId global setting and the configured source path,
 * and creates a reader over the source database using the configured password. The two loader
 * methods pull tag shortcuts and pinned tags through that reader and convert each record. They
 * write the results into a settings value passed by reference, so the caller sees the updated
 * settings after each call.
 */
using System;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagShortcuts;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Sqlite;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timesheets;
using Shared.Storage.AppSettings;
using Shared.Storage.QuickBooksSettings;

internal partial class MigrationStartupService : IStartupService
{
	private readonly TargetCoreDatabase targetCoreDatabase;
	private readonly IDeviceInfoReader deviceInfoReader;
	private readonly ITimelineService timelineService;
	private readonly IChangeLogEntityKeyIndexDatabase changeLogEntityKeyIndexDatabase;
	private readonly GlobalAppSettings globalAppSettings;
	private readonly LastActiveTagDatabase lastActiveTagDatabase;

	private readonly RecentSearchesDatabase recentSearchesDatabase;

	internal const double MaxProgressPercent = 95;

	public MigrationStartupService(
		MigrateConfiguration configuration,
		ISqliteDatabaseProvider targetSqlDatabaseProvider,
		TargetCoreDatabase targetCoreDatabase,
		IDeviceInfoReader deviceInfoReader,
		ITimelineService timelineService,
		IChangeLogEntityKeyIndexDatabase entityKeyDatabase,
		GlobalAppSettings globalAppSettings,
		ProgressReport progressReport,
		StatisticsDatabase targetStatisticsDatabase,
		TimesheetDatabase targetTimesheetDatabase,
		LastActiveTagDatabase lastActiveTagDatabase,
		RecentSearchesDatabase recentSearchesDatabase,
		QuickBooksSettingsDatabase quickBooksSettingsDatabase,
		SettingsDatabase settingsDatabase,
		TagSourceInstanceDatabase tagSourceInstanceDatabase,
		TagCombinationListDatabase tagCombinationListDatabase,
		IStringProtector stringProtector)
	{
		this.targetCoreDatabase = targetCoreDatabase;
		this.deviceInfoReader = deviceInfoReader;
		this.lastActiveTagDatabase = lastActiveTagDatabase;

		this.timelineService = timelineService;
		changeLogEntityKeyIndexDatabase = entityKeyDatabase;
		this.globalAppSettings = globalAppSettings;
		this.recentSearchesDatabase = recentSearchesDatabase;
		// The connection info pairs the DeviceId, read from the current global settings snapshot,
		// with the source database path; the third argument is passed as null.
		sqlDatabase = Database.Create(targetSqlDatabaseProvider,
			DatabaseConnectionInfo.Create(
				GlobalAppSettingsSnapshotExtensions.Get<string>(globalAppSettings.Snapshot, "DeviceId"),
				configuration.SourceDatabasePath,
				null));
		this.progressReport = progressReport;
		statisticsDatabase = targetStatisticsDatabase;
		timesheetDatabase = targetTimesheetDatabase;
		this.quickBooksSettingsDatabase = quickBooksSettingsDatabase;
		this.settingsDatabase = settingsDatabase;
		this.tagSourceInstanceDatabase = tagSourceInstanceDatabase;
		this.tagCombinationListDatabase = tagCombinationListDatabase;
		this.stringProtector = stringProtector;
		// The reader is created once here and shared by both loaders; it needs the same source
		// path as the SQL handle, plus the password from the configuration.
		databaseReader = new SourceDatabaseReader(configuration.SourceDatabasePath, configuration.DatabasePassword);
	}

	private readonly ISqlDatabase sqlDatabase;
	private readonly StatisticsDatabase statisticsDatabase;
	private readonly TimesheetDatabase timesheetDatabase;
	private readonly QuickBooksSettingsDatabase quickBooksSettingsDatabase;
	private readonly SettingsDatabase settingsDatabase;
	private readonly TagSourceInstanceDatabase tagSourceInstanceDatabase;
	private readonly TagCombinationListDatabase tagCombinationListDatabase;
	private readonly ProgressReport progressReport;
	private readonly IStringProtector stringProtector;
	private readonly SourceDatabaseReader databaseReader;


	/// <summary>
	/// Each shortcut from the source is mapped with ToTagShortcut into an array. The setting is
	/// written only when at least one shortcut exists, so an empty source leaves any existing
	/// TagShortcuts.Items value as it was.
	/// </summary>
	private void LoadTagShortcuts(ref DynamicSettings dynamicSettings, CancellationToken cancellationToken)
	{
		// Each loader runs inside its own named trace scope, which the using block disposes on
		// exit, including when the reader throws or the token cancels.
		using (TraceScope.Begin("TagShortcuts"))
		{
			TagShortcut[] tagShortcuts = databaseReader.GetTagShortcuts(cancellationToken).Select(shortcut => shortcut.ToTagShortcut()).ToArray();

			if (tagShortcuts.Any())
			{
				// Set returns the updated settings, and assigning them back through the ref
				// parameter is what makes the change reach the caller.
				dynamicSettings = dynamicSettings.Set("TagShortcuts.Items", tagShortcuts);
			}
		}
	}

	/// <summary>
	/// Unlike the tag shortcuts loader, this one checks the reader's result for null. A null result
	/// skips the write, while an empty collection still writes an empty array under
	/// PinnedTags.Tags.
	/// </summary>
	private void LoadPinnedTags(ref DynamicSettings dynamicSettings, CancellationToken cancellationToken)
	{
		using (TraceScope.Begin("PinnedTags"))
		{
			PinnedTag[] pinnedTags = databaseReader.GetPinnedTags(cancellationToken)?.Select(tag => tag.ToPinnedTag()).ToArray();
			if (pinnedTags != null)
			{
				dynamicSettings = dynamicSettings.Set("PinnedTags.Tags", pinnedTags);
			}
		}
	}
}

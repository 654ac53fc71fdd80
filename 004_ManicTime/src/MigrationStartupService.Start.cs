/*
 * Runs the whole migration as a startup service: StartAsync runs each step once in a fixed order,
 * and StopAsync has nothing to stop. Timelines are read only after the settings step, since both
 * use the same MigrationInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;

partial class MigrationStartupService : IStartupService
{
    /// <summary>
    /// Puts the default timeline first, then sorts by DisplayOrder; OrderBy is stable, so ties keep
    /// their input order.
    /// </summary>
    private static IEnumerable<SourceTimeline> OrderTimelines(IEnumerable<SourceTimeline> timelines)
    {
        return timelines
            .OrderBy(src => src.IsDefault ? 0 : 1)
            .ThenBy(src => src.DisplayOrder);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// The target database is initialised before anything is written. If a step throws, the later
    /// steps and FinishMigration do not run.
    /// </summary>
    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var migrationInfo = new MigrationInfo();

        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await MigrateSettings(migrationInfo, cancellationToken).ConfigureAwait(false);
        var timelines = await ReadSourceTimelinesAsync(migrationInfo, cancellationToken).ConfigureAwait(false);
        await MigrateTimelinesAsync(timelines, cancellationToken).ConfigureAwait(false);
        await MigrateRecentSearches(migrationInfo, cancellationToken).ConfigureAwait(false);
        await MigrateTimesheetAsync(migrationInfo, cancellationToken).ConfigureAwait(false);
        await MigrateActiveTagModelAsync(cancellationToken).ConfigureAwait(false);
        await MigrateStatisticsGroups(cancellationToken).ConfigureAwait(false);
        await MigrateQuickBooksSettings(cancellationToken).ConfigureAwait(false);
        await MigrateTagSources(migrationInfo, cancellationToken).ConfigureAwait(false);

        FinishMigration(true);
        return default(StartupServiceStartResult);
    }

    private async Task InitializeAsync(CancellationToken cancellationToken)
    {
        using (TraceScope.Begin("MigratorStartupService Started()", null))
        {
            var sourceDatabaseSettings = databaseReader.GetDatabaseSettings(cancellationToken);
            // Without source settings the target database is not initialised, but StartAsync still
            // goes on with the other steps.
            if (sourceDatabaseSettings == null)
            {
                Console.WriteLine("Migrator: Service does not run (sourceDatabaseSettings is null).");
                return;
            }

            // The user name is stored only when the database is marked as not personal, or when
            // that flag is unknown and the name equals the current Windows account name exactly
            // (ordinal, case-sensitive).
            if (!string.IsNullOrEmpty(sourceDatabaseSettings.UserName))
            {
                var isPersonal = sourceDatabaseSettings.IsPersonal;
                if (isPersonal == false ||
                    (!isPersonal.HasValue &&
                     string.Equals(sourceDatabaseSettings.UserName, WindowsIdentity.GetCurrent().Name)))
                {
                    using (var globalAppSettingsUpdater = await globalAppSettings
                        .GetGlobalAppSettingsUpdaterAsync(cancellationToken)
                        .ConfigureAwait(false))
                    {
                        globalAppSettingsUpdater.SetString(StringTable.Get(25892), sourceDatabaseSettings.UserName);
                        await globalAppSettingsUpdater.SaveAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            // The target core database is initialised for the source database version inside one
            // transaction, which commits only if InitializeAsync completes.
            using (var targetTransaction = await sqlDatabase.BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                await targetCoreDatabase.InitializeAsync(
                        targetTransaction,
                        sourceDatabaseSettings.DatabaseVersion,
                        cancellationToken)
                    .ConfigureAwait(false);
                targetTransaction.Commit();
            }
        }
    }
}

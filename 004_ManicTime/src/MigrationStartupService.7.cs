#define TRACE

using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using MigrationInfo = ManicTime.Client.Win.Migrator.Commands.Migrate.MigrationInfo;
using Shared.Storage;
using Shared.Storage.Timesheets;

internal partial class MigrationStartupService : IStartupService
{
	private async Task MigrateTimesheetAsync(MigrationInfo migrationPaths, CancellationToken cancellationToken)
	{
		using (TraceScope.Begin("Import timesheet"))
		{
			Console.WriteLine("Migrating timesheets");

			Timesheet[] timesheets = databaseReader.ReadTimesheets(migrationPaths, cancellationToken);

			for (int i = 0; i < timesheets.Length; i++)
			{
				var timesheetDto = timesheets[i];

				await timesheetDatabase.SaveTimesheetAsync(timesheetDto, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	private async Task MigrateActiveTagModelAsync(CancellationToken cancellationToken)
	{
		using (TraceScope.Begin("Import active tag"))
		{
			Console.WriteLine("Migrating active tag");

			var lastActiveTagController = databaseReader.GetLastActiveTagController(cancellationToken);
			if (lastActiveTagController != null)
			{
				await lastActiveTagDatabase.SetLastActiveTagControllerAsync(lastActiveTagController, cancellationToken).ConfigureAwait(false);
			}

			var lastStopwatchTag = databaseReader.GetLastStopwatchTag(cancellationToken);
			if (lastStopwatchTag != null)
			{
				await lastActiveTagDatabase.SetLastStopwatchTagAsync(lastStopwatchTag, cancellationToken).ConfigureAwait(false);
			}

			var lastTimerDurations = databaseReader.GetLastTimerDurations(cancellationToken);
			if (lastTimerDurations != null)
			{
				await lastActiveTagDatabase.SetLastTimerDurationsAsync(lastTimerDurations, cancellationToken).ConfigureAwait(false);
			}

			var lastPomodoroTag = databaseReader.GetLastPomodoroTag(cancellationToken);
			if (lastPomodoroTag != null)
			{
				await lastActiveTagDatabase.SetLastPomodoroTagAsync(lastPomodoroTag, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	private async Task MigrateStatisticsGroups(CancellationToken cancellationToken)
	{
		using (TraceScope.Begin("Save statistics groups"))
		{
			Console.WriteLine("Migrating statistics groups");

			StatisticsGroupDto[] statisticsGroups = databaseReader.GetStatisticsGroups(cancellationToken);

			for (int i = 0; i < statisticsGroups.Length; i++)
			{
				StatisticsGroupDto statisticsGroup = statisticsGroups[i];
				await statisticsDatabase.SaveStatisticsGroup(statisticsGroup, cancellationToken).ConfigureAwait(false);
			}
		}
	}
}

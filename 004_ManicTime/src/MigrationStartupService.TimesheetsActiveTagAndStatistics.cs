/*
 * Copies per-user data from the source to the target: timesheets, the last active, stopwatch,
 * timer and pomodoro tag state, and statistics groups. Each method opens a named trace scope,
 * prints a progress line, reads through databaseReader and saves each item in turn, awaiting each
 * save before the next.
 */
#define TRACE

using System;
using System.Linq;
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

			// Every timesheet is converted before any is saved, so a conversion failure saves
			// none.
			Timesheet[] timesheets = databaseReader.GetTimesheets(cancellationToken).Select(timesheet => timesheet.ToTimesheet(migrationPaths)).ToArray();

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
			// Each piece of tag state is optional; a null piece is skipped without affecting the
			// others.
			if (lastActiveTagController != null)
			{
				await lastActiveTagDatabase.UpdateLastActiveTagControllerAsync(lastActiveTagController.ToLastActiveTagController(), cancellationToken).ConfigureAwait(false);
			}

			var lastStopwatchTag = databaseReader.GetLastStopwatchTag(cancellationToken);
			if (lastStopwatchTag != null)
			{
				await lastActiveTagDatabase.UpdateLastStopwatchTagAsync(lastStopwatchTag.ToLastStopwatchTag(), cancellationToken).ConfigureAwait(false);
			}

			var lastTimerDurations = databaseReader.GetLastTimerDurations(cancellationToken);
			if (lastTimerDurations != null)
			{
				await lastActiveTagDatabase.UpdateLastTimerDurationsAsync(lastTimerDurations.ToLastTimerDurations(), cancellationToken).ConfigureAwait(false);
			}

			var lastPomodoroTag = databaseReader.GetLastPomodoroTag(cancellationToken);
			if (lastPomodoroTag != null)
			{
				await lastActiveTagDatabase.UpdateLastPomodoroTagAsync(lastPomodoroTag.ToLastPomodoroTag(), cancellationToken).ConfigureAwait(false);
			}
		}
	}

	private async Task MigrateStatisticsGroups(CancellationToken cancellationToken)
	{
		using (TraceScope.Begin("Save statistics groups"))
		{
			Console.WriteLine("Migrating statistics groups");

			// Each group's position in the source list is passed to its conversion. Example: the
			// third group read gets index 2.
			StatisticsGroupDto[] statisticsGroups = databaseReader.GetStatisticsGroups(cancellationToken).Select((group, index) => group.ToStatisticsGroup(index)).ToArray();

			for (int i = 0; i < statisticsGroups.Length; i++)
			{
				StatisticsGroupDto statisticsGroup = statisticsGroups[i];
				await statisticsDatabase.SaveAsync(statisticsGroup, cancellationToken).ConfigureAwait(false);
			}
		}
	}
}

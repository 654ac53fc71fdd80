/*
 * Runs the migrator's only supported command, "migrate", by registering its startup services,
 * starting every registered startup service and turning the outcome into a process exit code.
 * Stopping is attempted in a finally block whether starting succeeded, failed or threw.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.CommandLineParsing;
using ManicTime.Client.Win.Migrator.Commands.Migrate;

namespace ManicTime.Client.Win.Migrator {
	public class ApplicationController {
		private readonly StartupServiceController _startupServiceController;
		private readonly CommandLineParserResult _commandLineParserResult;
		private readonly IStartupServiceRegistry _startupServiceRegistry;

		public ApplicationController(
			StartupServiceController startupServiceController,
			CommandLineParserResult commandLineParserResult,
			IStartupServiceRegistry startupServiceRegistry) {
			_startupServiceController = startupServiceController;
			_commandLineParserResult = commandLineParserResult;
			_startupServiceRegistry = startupServiceRegistry;
		}

		public async Task<int> RunAsync(CancellationToken cancellationToken) {
			if (_commandLineParserResult.Command == "migrate") {
				// Registration comes before StartAllAsync so the migrate services are in the
				// registry when starting begins.
				_startupServiceRegistry.AddMigrateCommandStartupServices();
			} else {
				Log.Error("ManicTime migrator", "Unknown command: " + _commandLineParserResult.Command);
				return 1;
			}
			try {
				var result = await _startupServiceController.StartAllAsync(cancellationToken).ConfigureAwait(false);
				// Any result other than Success gives exit code 1.
				return result == StartupServiceStartResult.Success ? 0 : 1;
			} finally {
				try {
					// Stop failures are logged, not rethrown, so they cannot replace the exit code
					// or an exception from starting.
					await _startupServiceController.StopAllAsync(TimeSpan.FromSeconds(10), cancellationToken)
						.ConfigureAwait(false);
				} catch (Exception e) {
					Log.Error("ManicTime migrator", e);
				}
			}
		}
	}
}

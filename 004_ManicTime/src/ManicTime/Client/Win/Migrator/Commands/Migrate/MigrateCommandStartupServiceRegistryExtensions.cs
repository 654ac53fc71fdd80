/*
 * Registers the migrate command's startup services in one chain: configuration first, then storage
 * configuration, database initialization and the migration, with each Add returning the registry.
 */
using Finkit.ManicTime.Shared.StartupServices;
using Shared.Storage;
using Shared.Storage.DatabaseInitialization;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate
{
	public static class MigrateCommandStartupServiceRegistryExtensions
	{
		public static IStartupServiceRegistry AddMigrateCommandStartupServices(this IStartupServiceRegistry startupServiceRegistry)
		{
			return startupServiceRegistry
				.Add<MigrateConfigurationStartupService>()
				.Add<StorageConfigurationService>()
				.Add<DatabaseInitializationService>()
				.Add<MigrationStartupService>();
		}
	}
}

/*
 * Immutable holder for the source database path and its password, which may be null, placed in the
 * container for other services.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate
{
	public class MigrateConfiguration
	{
		public string SourceDatabasePath { get; }
		public string DatabasePassword { get; }

		public MigrateConfiguration(string sourceDatabasePath, string databasePassword)
		{
			SourceDatabasePath = sourceDatabasePath;
			DatabasePassword = databasePassword;
		}
	}
}

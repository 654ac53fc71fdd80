/*
 * Keeps a single process-wide completion flag that any caller can read or set.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate
{
	public static class MigrationResult
	{
		public static bool Completed { get; set; }
	}
}

/*
 * Saves a RecentSearches list through a shared document database, which the constructor sets up
 * for that type before any save can run.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch
{
    public class RecentSearchesDatabase
    {
        private readonly Shared.Storage.DocumentDb.DocumentDatabase _documentDatabase;

        public RecentSearchesDatabase(Shared.Storage.DocumentDb.DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            _documentDatabase.Configure(Shared.Storage.DocumentDb.DocumentConfiguration.Create<RecentSearches>());
        }

        public async Task SaveAsync(RecentSearches recentSearches, CancellationToken cancellationToken)
        {
            // Passes the whole list to CreateAsync; ConfigureAwait(false) lets the code after the
            // await run without returning to the captured context.
            await _documentDatabase.CreateAsync(recentSearches, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}

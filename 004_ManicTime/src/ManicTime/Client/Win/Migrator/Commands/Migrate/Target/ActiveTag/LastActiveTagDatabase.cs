/*
 * Stores the migrated last-active-tag state in a document database. The constructor registers the
 * four document types, and each Update method passes its document to CreateAsync and awaits it.
 * The types do not depend on each other, so after construction the Update methods can be called in
 * any order.
 */
using Shared.Storage.DocumentDb;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class LastActiveTagDatabase
    {
        private readonly DocumentDatabase documentDatabase;

        public LastActiveTagDatabase(DocumentDatabase documentDatabase)
        {
            this.documentDatabase = documentDatabase;

            // Registration happens in the constructor, so each type written below is configured
            // before this instance writes anything.
            documentDatabase.Configure<LastActiveTagController>(DocumentConfiguration.Create<LastActiveTagController>());
            documentDatabase.Configure<LastStopwatchTag>(DocumentConfiguration.Create<LastStopwatchTag>());
            documentDatabase.Configure<LastPomodoroTag>(DocumentConfiguration.Create<LastPomodoroTag>());
            documentDatabase.Configure<LastTimerDurations>(DocumentConfiguration.Create<LastTimerDurations>());
        }

        public async Task UpdateLastActiveTagControllerAsync(LastActiveTagController lastActiveTagController, CancellationToken cancellationToken)
        {
            // ConfigureAwait(false) lets the continuation run without the caller's synchronization
            // context, and the other three methods follow the same pattern.
            await documentDatabase.CreateAsync(lastActiveTagController, cancellationToken).ConfigureAwait(false);
        }

        public async Task UpdateLastStopwatchTagAsync(LastStopwatchTag lastStopwatchTag, CancellationToken cancellationToken)
        {
            await documentDatabase.CreateAsync(lastStopwatchTag, cancellationToken).ConfigureAwait(false);
        }

        public async Task UpdateLastPomodoroTagAsync(LastPomodoroTag lastPomodoroTag, CancellationToken cancellationToken)
        {
            await documentDatabase.CreateAsync(lastPomodoroTag, cancellationToken).ConfigureAwait(false);
        }

        public async Task UpdateLastTimerDurationsAsync(LastTimerDurations lastTimerDurations, CancellationToken cancellationToken)
        {
            await documentDatabase.CreateAsync(lastTimerDurations, cancellationToken).ConfigureAwait(false);
        }
    }
}

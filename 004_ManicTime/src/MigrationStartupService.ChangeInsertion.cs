/*
 * Writes queued changes to the target change log. The queue is cut into chunks, the chunks are
 * compressed in parallel, and then one content row and one change row are inserted per chunk, in
 * order. The method returns the last sequence number used and the number of ignored changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Infrastructure;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

internal partial class MigrationStartupService : IStartupService
{
    private async Task<Tuple<int, int>> InsertChangesToServer(ConcurrentQueue<Change> changeLogSource, IDatabaseTransaction transaction, string changeLogKey, int sequenceNumberStart, bool ignoreLowerSequenceNumbers, int bufferSize, CancellationToken cancellationToken)
    {
        var changeChunks = new List<Change[]>();
        // With ignoreLowerSequenceNumbers false, only full chunks are taken and any remainder
        // stays queued; with true, the queue is drained. Example: bufferSize 100 and 250 queued
        // gives two chunks and leaves 50 queued; with true it gives two chunks and then 50
        // single-change chunks.
        while (changeLogSource.Count >= (ignoreLowerSequenceNumbers ? 1 : bufferSize))
        {
            changeChunks.Add(changeLogSource.DequeueRange(changeLogSource.Count >= bufferSize ? bufferSize : 1).ToArray());
        }

        // AsParallel does not keep order, so sorting by index puts the chunks back in queue order
        // before their rows get numbers.
        var result = changeChunks
            .Select((changes, index) => new { index, changes })
            .AsParallel()
            .Select(x => new { x.index, x.changes, compressed = BinaryGZipCompressor.Compress(ChangeLogEntriesSerializer.Serialize(x.changes)) })
            .OrderBy(x => x.index)
            .ToArray();

        var ignoredCount = 0;
        foreach (var x in result)
        {
            // Each chunk takes the next sequence number, and its change row ties that number to
            // the SequenceNumber of the chunk's last change.
            await targetCoreDatabase.CreateContentRowAsync(transaction, changeLogKey, ++sequenceNumberStart, x.compressed, cancellationToken).ConfigureAwait(false);
            await targetCoreDatabase.CreateChangeRowAsync(transaction, changeLogKey, x.changes.Last().SequenceNumber, sequenceNumberStart, cancellationToken).ConfigureAwait(false);

            ignoredCount += x.changes.Count(c => c.Ignored == true);
        }

        return new Tuple<int, int>(sequenceNumberStart, ignoredCount);
    }
}

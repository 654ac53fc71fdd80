/*
 * Moves one source timeline into the target store inside the caller's transaction. Migrate gathers
 * changes in three passes: keyed group and tag changes, then folder-tree changes, then activities
 * in batches. Each change goes through one combined delegate that queues it on the shared
 * MigrationContext and records its entity key. While one activity batch is collected, the previous
 * batch's queue is processed on a background task. Afterwards the rest of the queue is flushed,
 * the change log's sequence range and highest change id are rewritten, and the log is returned
 * with the gathered keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.StartupServices;
using Shared.Storage;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Timeline = Shared.Storage.Timelines.Timeline;

// ReSharper disable ForCanBeConvertedToForeach
partial class MigrationStartupService : IStartupService
{
    /// <summary>
    /// Returns null when itemCount is 0, and MigrateTimelinesAsync then saves no entity keys.
    /// Otherwise it returns the updated change log and every entity key gathered. idMap is handed
    /// to CollectChanges, and totalCount sizes this timeline's share of the progress.
    /// </summary>
    async Task<Tuple<ChangeLog, EntityKeyItem[]>> Migrate(Timeline timeline, IDatabaseTransaction transaction,
        SourceTimeline sourceTimeline, Dictionary<int, int> idMap, int itemCount, int totalCount, CancellationToken cancellationToken)
    {
        var context = new MigrationContext
        {
            Timeline = timeline,
            Owner = this,
            Transaction = transaction,
            Token = cancellationToken
        };

        using (TraceScope.Begin(StringTable.Get(26305), null))
        {
            TraceScope.Value(StringTable.Get(26170), timeline.Id.ToString());

            // An empty timeline returns before its target change log is even loaded, so that log's
            // sequence range is left unchanged.
            if (itemCount == 0)
            {
                return null;
            }

            // The product is taken before the division in integer arithmetic. If constant ×
            // itemCount is smaller than totalCount, the reporter's weight is 0.
            context.ProgressCallback = progressReport.GetReporter(itemCount, IntConstants.Value(3) * itemCount / totalCount);

            // The loaded log supplies the TimelineKey for the final insert and the application-log
            // entry, and its Id is kept when the log is rewritten.
            context.SqlChangeLog = await targetCoreDatabase.GetChangeLogAsync(transaction, timeline.Key, cancellationToken).ConfigureAwait(false);

            // These maps are shared by all three passes, so ids assigned in an earlier pass
            // resolve in later ones.
            var tagIdMaps = new Dictionary<int, int>();
            var placeIdMaps = new Dictionary<int, int>();
            var activityIdMaps = new Dictionary<int, int>();
            var placeNames = new Dictionary<int, string>();
            context.PendingChanges = new ConcurrentQueue<Change>();
            // Tag names are matched case-insensitively, so names that differ only in case share
            // one id; place names use the default, case-sensitive comparison.
            var tagIids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var placeIids = new Dictionary<string, int>();
            context.ChangeLogId = 0;
            context.ProcessedBytes = 0;
            context.EntityKeys = new List<EntityKeyItem>();

            // A multicast delegate runs its targets in subscription order. Each change is first
            // queued for saving, then its entity key is added if BuildEntityKey returns one.
            Action<Change> steps = context.EnqueueChange;
            steps += change =>
            {
                var entityKey = BuildEntityKey(change, sourceTimeline.Schema);
                if (entityKey != null)
                    context.EntityKeys.Add(entityKey);
            };

            var modifiedChanges = CollectKeyedChanges(sourceTimeline.Schema.Id.ToString(), sourceTimeline.Schema, tagIdMaps, placeIdMaps, placeNames, tagIids, cancellationToken);

            // These stamps track the first and last sequence over all passes. They stay null when
            // a pass yields no changes.
            RandomSequence firstHashcode = modifiedChanges.FirstOrDefault()?.GetHashcode();
            RandomSequence lastHashcode = modifiedChanges.LastOrDefault()?.GetHashcode();

            var maxChangeLogId = modifiedChanges.Any() ? modifiedChanges.Max(o => o.Id) : 0;

            modifiedChanges.Each(steps);

            // The folder pass starts from the keyed pass's last stamp and highest id, so its
            // stamps and ids follow on from those.
            var changeLogs = CollectFolderTreeChanges(sourceTimeline.Schema.Id.ToString(), sourceTimeline.TimelineId, tagIdMaps, lastHashcode, maxChangeLogId, cancellationToken);

            {
                // The first stamp is kept once set; the last stamp and highest id move only when
                // this pass produced changes. Example: the keyed pass reaches id 40 and the folder
                // pass yields nothing, so maxChangeLogId stays 40.
                firstHashcode = firstHashcode ?? changeLogs.FirstOrDefault()?.GetHashcode();

                lastHashcode = changeLogs.LastOrDefault()?.GetHashcode()
                    ?? lastHashcode;

                maxChangeLogId = changeLogs.Any() ? changeLogs.Max(o => o.Id) : maxChangeLogId;
            }

            changeLogs.Each(steps);

            {
                // The read scope is closed at the start of each loop turn and reopened at its end,
                // so it times only the wait for the next batch.
                var readScope = TraceScope.Begin(StringTable.Get(26145), null);
                Task saveTask = null;

                try
                {
                    // Activities are read lazily in batches of a fixed size.
                    var activityBatches = databaseReader.GetActivities(timelineId: sourceTimeline.TimelineId, cancellationToken: cancellationToken).Batch(IntConstants.Get(17));

                    foreach (var batch in activityBatches)
                    {
                        readScope.Dispose();
                        readScope = null;

                        using (TraceScope.Begin(StringTable.Get(26131), null))
                        {
                            var activityChanges = CollectChanges(sourceTimeline.Schema.Id.ToString(), sourceTimeline.Schema, batch, tagIdMaps, placeIdMaps, activityIdMaps,
                                placeNames, tagIids, placeIids, idMap, lastHashcode, maxChangeLogId, cancellationToken);

                            // Unlike the earlier passes, these calls use First, Last and Max
                            // without a fallback, so every batch's CollectChanges result must be
                            // non-empty.
                            firstHashcode = firstHashcode ?? activityChanges.First().GetHashcode();
                            lastHashcode = activityChanges.Last().GetHashcode();

                            maxChangeLogId = activityChanges.Max(o => o.Id);

                            activityChanges.Each(steps);
                        }

                        using (TraceScope.Begin(StringTable.Get(26141), null))
                        {
                            // The previous batch's processing is awaited only after the current
                            // batch is collected. The two overlap, but at most one
                            // ProcessChangeLogAsync task from this loop runs at a time.
                            if (saveTask != null)
                            {
                                await saveTask.ConfigureAwait(false);
                            }
                        }

                        // The task is started with the token, so cancellation before it runs makes
                        // the later await throw.
                        saveTask = Task.Run(() => context.ProcessChangeLogAsync(), cancellationToken);

                        readScope = TraceScope.Begin(StringTable.Get(26145), null);
                    }
                }
                finally
                {
                    // readScope is null when an exception escaped between its disposal and its
                    // reopening.
                    readScope?.Dispose();
                }

                // The last batch's task is awaited before the remaining queue is flushed.
                using (TraceScope.Begin(StringTable.Get(26141), null))
                {
                    if (saveTask != null)
                    {
                        await saveTask.ConfigureAwait(false);
                    }
                }
            }

            using (TraceScope.Begin(StringTable.Get(26326), null))
            {
                // Whatever is still queued is sent in chunks of ChangeBufferSize. Item1 of the
                // result becomes the latest change-log id.
                var saveResult = await InsertChangesToServer(context.PendingChanges, transaction, context.SqlChangeLog.ChangeLog.TimelineKey,
                    context.ChangeLogId, true, ChangeBufferSize, cancellationToken).ConfigureAwait(false);

                context.ChangeLogId = saveResult.Item1;
            }

            context.ProgressCallback(itemCount);

            // The log is rewritten only if some pass produced a change. The new SqlChangeLog keeps
            // the old Id.
            if (firstHashcode != null)
            {
                var changeLog = new SqlChangeLog(
                    context.SqlChangeLog.ChangeLog.WithSequence(firstHashcode, lastHashcode, null).WithMaxChangeId(maxChangeLogId),
                    context.SqlChangeLog.Id);

                context.SqlChangeLog = await targetCoreDatabase.UpdateChangeLogAsync(transaction, changeLog, cancellationToken).ConfigureAwait(false);
            }

            // The application-log entry, keyed by the timeline key between two string-table parts,
            // is written only when a positive change-log id was reached.
            if (context.ChangeLogId > 0)
            {
                await targetCoreDatabase.AddApplicationLogValue(transaction,
                    StringTable.Get(26124) + context.SqlChangeLog.ChangeLog.TimelineKey + StringTable.Get(26210),
                    context.ChangeLogId, cancellationToken).ConfigureAwait(false);
            }

            return Tuple.Create(context.SqlChangeLog.ChangeLog, context.EntityKeys.ToArray());
        }
    }
}

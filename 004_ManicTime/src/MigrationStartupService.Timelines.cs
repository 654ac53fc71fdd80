/*
 * Holds hand-driven async state machines, the bodies they await, and the steps that create and
 * migrate timelines. ReadSourceTimelinesAsync starts a ReadSourceTimelinesState; its MoveNext
 * awaits ReadSourceTimelinesBodyAsync and passes the result or exception to the builder.
 * TimelineMigrationStateMachine does the same for Migrate. The body creates each target timeline
 * and view in its own committed transaction. MigrateTimelinesAsync then migrates the timelines in
 * order, sharing one activity id map. TryProcessGroup turns a source group into a Group change and
 * reuses an existing id when its key was seen before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using ManicTime.Client.Win.Migrator.Infrastructure.ConsoleWriting;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;

// Completes the state machines of MigrationStartupService.StateMachines.cs: each MoveNext
// awaits the method body that its state machine stands for.
internal partial class MigrationStartupService
{
    /// <summary>How many changes go into one change-log item.</summary>
    private const int ChangeBufferSize = 500;

    private sealed class OrderClosure
    {
    }

    private sealed class TimelineFilter
    {
    }

    private sealed class SystemEnvironment
    {
    }

    /// <summary>
    /// State -1 means not started. Builder.Start runs MoveNext synchronously up to the first await
    /// that is not yet complete.
    /// </summary>
    private Task<Tuple<SourceTimeline, Timeline, ViewTimeline>[]> ReadSourceTimelinesAsync(MigrationInfo info, CancellationToken token)
    {
        var stateMachine = default(ReadSourceTimelinesState);
        stateMachine.Owner = this;
        stateMachine.Info = info;
        stateMachine.Token = token;
        stateMachine.Builder = AsyncTaskMethodBuilder<Tuple<SourceTimeline, Timeline, ViewTimeline>[]>.Create();
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    private partial struct ReadSourceTimelinesState
    {
        private ConfiguredTaskAwaitable<Tuple<SourceTimeline, Timeline, ViewTimeline>[]>.ConfiguredTaskAwaiter bodyAwaiter;

        void IAsyncStateMachine.MoveNext()
        {
            try
            {
                // Any state but 0 means the body was not started yet, so it is called exactly
                // once. State 0 means MoveNext is resuming after the stored awaiter completed.
                if (State != 0)
                {
                    bodyAwaiter = Owner.ReadSourceTimelinesBodyAsync(Info, Token).ConfigureAwait(false).GetAwaiter();
                    if (!bodyAwaiter.IsCompleted)
                    {
                        State = 0;
                        // The builder calls MoveNext again once the body finishes; the awaiter
                        // kept in the field is then read.
                        Builder.AwaitUnsafeOnCompleted(ref bodyAwaiter, ref this);
                        return;
                    }
                }
                // -2 marks the machine finished before it reports either a result or an exception.
                State = -2;
                Builder.SetResult(bodyAwaiter.GetResult());
            }
            catch (Exception exception)
            {
                State = -2;
                Builder.SetException(exception);
            }
        }
    }

    private partial struct TimelineMigrationStateMachine
    {
        private ConfiguredTaskAwaitable<Tuple<ChangeLog, EntityKeyItem[]>>.ConfiguredTaskAwaiter bodyAwaiter;

        void IAsyncStateMachine.MoveNext()
        {
            try
            {
                if (State != 0)
                {
                    bodyAwaiter = Owner.Migrate(Timeline, Transaction, SourceTimeline, IdMap, ItemCount, BatchSize, CancellationToken).ConfigureAwait(false).GetAwaiter();
                    if (!bodyAwaiter.IsCompleted)
                    {
                        State = 0;
                        MethodBuilder.AwaitUnsafeOnCompleted(ref bodyAwaiter, ref this);
                        return;
                    }
                }
                State = -2;
                MethodBuilder.SetResult(bodyAwaiter.GetResult());
            }
            catch (Exception exception)
            {
                State = -2;
                MethodBuilder.SetException(exception);
            }
        }

        /// <summary>
        /// Forwards the boxed machine to the builder so it resumes the boxed copy rather than a
        /// stale struct.
        /// </summary>
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            MethodBuilder.SetStateMachine(stateMachine);
        }
    }

    private async Task<Tuple<SourceTimeline, Timeline, ViewTimeline>[]> ReadSourceTimelinesBodyAsync(MigrationInfo info, CancellationToken cancellationToken)
    {
        var results = new List<Tuple<SourceTimeline, Timeline, ViewTimeline>>();
        // All source timelines are read and ordered before any target timeline is created.
        foreach (var sourceTimeline in OrderTimelines(databaseReader.GetTimelines(cancellationToken).ToArray()))
        {
            // Each timeline has its own transaction, committed even when no view results, so the
            // created timeline is kept.
            using (var transaction = await sqlDatabase.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var timeline = await timelineService.CreateTimelineAsync(transaction, sourceTimeline.Key, sourceTimeline.Schema, cancellationToken).ConfigureAwait(false);
                var viewTimeline = await targetCoreDatabase.CreateViewTimelineAsync(transaction, sourceTimeline, timeline.Key, info, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                // A null view means the timeline is neither mapped nor returned, so it is never
                // migrated.
                if (viewTimeline == null)
                    continue;
                // The indexer overwrites, so a repeated source id keeps the last view.
                info.SourceTimelineIdToTargetTimelineMap[sourceTimeline.TimelineId] = viewTimeline;
                results.Add(Tuple.Create(sourceTimeline, timeline, viewTimeline));
            }
        }
        return results.ToArray();
    }

    private async Task MigrateTimelinesAsync(Tuple<SourceTimeline, Timeline, ViewTimeline>[] timelines, CancellationToken cancellationToken)
    {
        // Every count is taken before migration starts. totalCount is at least 1, so when all
        // timelines are empty the progress division in Migrate still has a divisor of 1.
        var counts = timelines.Select(timeline => databaseReader.CountActivities(timeline.Item1.TimelineId, cancellationToken)).ToArray();
        var totalCount = Math.Max(1, counts.Sum());
        // One map for all timelines, so activity ids mapped for earlier timelines are visible to
        // later ones.
        var activityIdMap = new Dictionary<int, int>();
        for (var i = 0; i < timelines.Length; i++)
        {
            MigratorConsoleWriter.Write(new ConsoleEntry.Info("Migrating timeline " + timelines[i].Item1.DisplayName));
            using (var transaction = await sqlDatabase.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var result = await Migrate(timelines[i].Item2, transaction, timelines[i].Item1, activityIdMap, counts[i], totalCount, cancellationToken).ConfigureAwait(false);
                // A null result, from an empty timeline, saves no entity keys, but the transaction
                // still commits.
                if (result != null)
                    await changeLogEntityKeyIndexDatabase.SaveAsync(transaction, timelines[i].Item2.Key, result.Item2, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }
        }
    }

    private void FinishMigration(bool completed)
    {
        MigrationResult.Completed = completed;
        progressReport.ReportCompleted();
    }

    /// <summary>
    /// Returns true when the source group ends up mapped in groupIds. A group missing from groups
    /// returns whether an earlier call already mapped it. Processing removes it from groups, so
    /// later calls take that path.
    /// </summary>
    private bool TryProcessGroup(
        string sourceServer,
        ChangeLogSchema schema,
        int sourceId,
        Dictionary<int, int> folderIds,
        Dictionary<int, int> groupIds,
        Dictionary<int, string> titles,
        Dictionary<int, SourceGroup> groups,
        Dictionary<int, SourceFolder> folders,
        List<Change> list,
        Dictionary<string, int> groupHashes,
        ref RandomSequence randomSequence,
        ref int maxId)
    {
        if (!groups.TryGetValue(sourceId, out var sourceGroup))
        {
            return groupIds.ContainsKey(sourceId);
        }

        // If the group's folder cannot be processed, the group is kept without its folder.
        if (sourceGroup.FolderId.HasValue &&
            !TryProcessFolder(sourceServer, sourceGroup.FolderId.Value, folderIds, folders, list, ref randomSequence, ref maxId))
        {
            sourceGroup = sourceGroup.WithoutFolder();
        }

        var entityValues = SourceEntityValues.FromGroup(sourceServer, sourceGroup, folderIds);
        var groupKey = Convert.ToString(entityValues.GetValue<object>(schema.Entities[EntityTypes.Group].KeyField));
        groups.Remove(sourceGroup.GroupId);
        titles[sourceGroup.GroupId] = sourceGroup.DisplayName;
        // A key seen before maps this group to the earlier entity id and adds no change.
        if (groupKey != null && groupHashes.TryGetValue(groupKey, out var existingId))
        {
            groupIds[sourceGroup.GroupId] = existingId;
            return true;
        }

        // randomSequence and maxId are ref, so the caller sees both advance. Example: maxId 40
        // gives a change with entity id 41, and maxId becomes 41.
        randomSequence = randomSequence.Next();
        var change = Change.Create(randomSequence, EntityTypes.Group, ++maxId, entityValues);
        list.Add(change);
        if (groupKey != null)
        {
            groupHashes[groupKey] = change.EntityId;
        }
        groupIds[sourceGroup.GroupId] = change.EntityId;
        return true;
    }
}

/*
 * Holds the helper delegates and the async state machines used in timeline migration.
 * MigrationContext carries the state of one timeline: EnqueueChange queues changes and
 * ProcessChangeLogAsync flushes them. The flush writes full chunks through InsertChangesToServer
 * and carries the last sequence number forward in ChangeLogId. The state structs keep their locals
 * and pending awaiters as fields so these survive each suspension.
 */
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.StartupServices;
using Shared.Storage;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

internal partial class MigrationStartupService : Finkit.ManicTime.Shared.StartupServices.IStartupService
{
  internal sealed partial class DelegateCache
  {
    /// <summary>
    /// Keeps the chunk's index and changes, and adds the BSON serialisation of the changes as DTOs.
    /// </summary>
    internal Triple<int, Change[], byte[]> SelectChangeChunk(Pair<int, Change[]> chunk)
    {
      return new Triple<int, Change[], byte[]>(chunk.Item1, chunk.Item2, chunk.Item2.Select(ChangeDto.CreateFrom).ToArray().SerializeToBinaryBson());
    }

    /// <summary>
    /// Returns Item1, which SelectChangeChunk fills with the chunk index.
    /// </summary>
    internal int GetByteCount(Triple<int, Change[], byte[]> chunk)
    {
      return chunk.Item1;
    }

    internal bool IsActivityChange(Change change)
    {
      return change.EntityType == EntityTypes.Activity;
    }

    /// <summary>
    /// A zero id counts as invalid; the key helpers below use the same test and return the same
    /// value.
    /// </summary>
    internal bool IsValidActivityId(SourceActivity activity)
    {
      return activity.ActivityId != 0;
    }

    internal int GetActivityId(SourceActivity activity)
    {
      return activity.ActivityId;
    }

    internal bool IsValidActivityKey(SourceActivity activity)
    {
      return activity.ActivityId != 0;
    }

    internal int GetActivityKey(SourceActivity activity)
    {
      return activity.ActivityId;
    }

    internal IEnumerable<int> GetGroupIds(SourceGroupList groupList)
    {
      return groupList.GroupIds;
    }

    internal bool IsValidGroup(SourceGroup group)
    {
      return group.GroupId != 0;
    }

    internal int GetGroupId(SourceGroup group)
    {
      return group.GroupId;
    }

    /// <summary>
    /// Gives 0 when the timeline's type name equals the string-table entry, and otherwise the
    /// constant from IntConstants.
    /// </summary>
    internal int GetTimelineResultCode(SourceTimeline timeline)
    {
      return timeline.TypeName == StringTable.Get(25885) ? 0 : IntConstants.Get(4);
    }

    /// <summary>
    /// Same test as above, but compares GenericTypeName with the Application schema name.
    /// </summary>
    internal int GetApplicationResultCode(SourceTimeline timeline)
    {
      return timeline.GenericTypeName == ChangeLogSchemas.Application.Schema.Name ? 0 : IntConstants.Get(4);
    }
  }

  [StructLayout(LayoutKind.Auto)]
  private partial struct ReadSourceTimelinesState : IAsyncStateMachine
  {
    /// <summary>
    /// State and Builder drive resumption; the remaining fields hold locals and awaiters across
    /// suspensions.
    /// </summary>
    public int State;
    public AsyncTaskMethodBuilder<Tuple<SourceTimeline, Timeline, ViewTimeline>[]> Builder;
    public MigrationStartupService Owner;
    public CancellationToken Token;
    private OrderClosure orderClosure;
    private TimelineFilter timelineFilter;
    public MigrationInfo Info;
    private IDisposable scope;
    private SystemEnvironment environment;
    private List<Tuple<SourceTimeline, Timeline, ViewTimeline>> results;
    private SourceTimeline[] sourceTimelines;
    private Dictionary<SourceTimeline, int> timelineOrder;
    private int index;
    private int count;
    private Dictionary<int, int> idMap;
    private ConfiguredTaskAwaitable<DeviceInfo>.ConfiguredTaskAwaiter deviceInfoAwaiter;
    private IEnumerator<SourceTimeline> timelineEnumerator;
    private Timeline timeline;
    private Tuple<ChangeLog, EntityKeyItem[]> migrationResult;
    private ViewTimeline viewTimeline;
    private ConfiguredTaskAwaitable<Timeline>.ConfiguredTaskAwaiter timelineAwaiter;
    private IDatabaseTransaction transaction;
    private ConfiguredTaskAwaitable<IDatabaseTransaction>.ConfiguredTaskAwaiter transactionAwaiter;
    private ConfiguredTaskAwaitable<ViewTimeline>.ConfiguredTaskAwaiter viewTimelineAwaiter;
    private TaskAwaiter<Tuple<ChangeLog, EntityKeyItem[]>> migrationAwaiter;
    private IDisposable transactionScope;
    private ConfiguredTaskAwaitable<ChangeLogIndex>.ConfiguredTaskAwaiter indexAwaiter;
    private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter taskAwaiter;

    [DebuggerHidden]
    void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
    {
      // Forwards to the builder so that it resumes the boxed copy of this struct after the first
      // suspension.
      Builder.SetStateMachine(stateMachine);
    }
  }

  /// <summary>
  /// Carries the migration state of one timeline, shared between change collection and change-log
  /// writes. The constructor sets nothing, so the fields must be assigned before EnqueueChange or
  /// ProcessChangeLogAsync is called.
  /// </summary>
  internal sealed class MigrationContext
  {
    public Timeline Timeline;
    public MigrationStartupService Owner;
    public IDatabaseTransaction Transaction;
    public CancellationToken Token;
    public ConcurrentQueue<Change> PendingChanges;
    public List<EntityKeyItem> EntityKeys;
    /// <summary>
    /// Holds the last sequence number used in the change log; each flush continues numbering from
    /// it.
    /// </summary>
    public int ChangeLogId;
    public SqlChangeLog SqlChangeLog;
    /// <summary>
    /// Accumulates the second item of each insert result, which InsertChangesToServer fills with
    /// the count of ignored changes; the total is reported through ProgressCallback.
    /// </summary>
    public int ProcessedBytes;
    public Action<long> ProgressCallback;
    public Func<Task> FlushCallback;

    public MigrationContext()
    {
    }

    /// <summary>
    /// Every change is queued; only Activity changes also get an entity key entry tagged with the
    /// timeline key.
    /// </summary>
    internal void EnqueueChange(Change change)
    {
      PendingChanges.Enqueue(change);
      if (change.EntityType != EntityTypes.Activity)
      {
        return;
      }
      EntityKeys.Add(new EntityKeyItem(change, Timeline.TimelineKey));
    }

    /// <summary>
    /// Starts the write with State -1. It runs synchronously up to the first await that is not yet
    /// complete, and the returned task finishes when the write does.
    /// </summary>
    [AsyncStateMachine(typeof(ChangeLogWriteStateMachine))]
    internal Task ProcessChangeLogAsync()
    {
      ChangeLogWriteStateMachine stateMachine = default (ChangeLogWriteStateMachine);
      stateMachine.Context = this;
      stateMachine.Builder = AsyncTaskMethodBuilder.Create();
      stateMachine.State = -1;
      AsyncTaskMethodBuilder builder = stateMachine.Builder;
      builder.Start<ChangeLogWriteStateMachine>(ref stateMachine);
      return stateMachine.Builder.Task;
    }

    [StructLayout(LayoutKind.Auto)]
    internal struct ChangeLogWriteStateMachine : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder Builder;
      public MigrationContext Context;
      private IDisposable scope;
      private ConfiguredTaskAwaitable<Tuple<int, int>>.ConfiguredTaskAwaiter resultAwaiter;

      /// <summary>
      /// On first entry (State -1) this opens a trace scope and starts the insert. On a resume
      /// (State 0) it takes the saved awaiter and resets State to -1.
      /// </summary>
      void IAsyncStateMachine.MoveNext()
      {
        int state = State;
        MigrationContext context = Context;
        try
        {
          if (state != 0)
          {
            scope = TraceScope.Begin(StringTable.Get(26326), null);
          }
          try
          {
            ConfiguredTaskAwaitable<Tuple<int, int>>.ConfiguredTaskAwaiter awaiter;
            if (state != 0)
            {
              // With ignoreLowerSequenceNumbers false, only full ChangeBufferSize chunks are
              // written, so any remainder stays in PendingChanges for a later flush.
              awaiter = context.Owner.InsertChangesToServer(context.PendingChanges, context.Transaction, context.SqlChangeLog.Key, context.ChangeLogId, false, ChangeBufferSize, context.Token).ConfigureAwait(false).GetAwaiter();
              if (!awaiter.IsCompleted)
              {
                // Saving the awaiter and setting State 0 lets the resume pick up here; returning
                // at this point leaves the scope open.
                State = state = 0;
                resultAwaiter = awaiter;
                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return;
              }
            }
            else
            {
              awaiter = resultAwaiter;
              resultAwaiter = default (ConfiguredTaskAwaitable<Tuple<int, int>>.ConfiguredTaskAwaiter);
              State = state = -1;
            }
            Tuple<int, int> result = awaiter.GetResult();
            // Example: if ChangeLogId is 10 and two chunks are written, ChangeLogId becomes 12.
            context.ChangeLogId = result.Item1;
            context.ProcessedBytes = context.ProcessedBytes + result.Item2;
            context.ProgressCallback(context.ProcessedBytes);
          }
          finally
          {
            // The scope is disposed only when the machine is not suspended, so it spans the whole
            // write.
            if (state < 0 && scope != null)
            {
              scope.Dispose();
            }
          }
          scope = null;
        }
        catch (Exception exception)
        {
          // State -2 marks completion; a failure faults the task instead of throwing to whoever
          // resumed the machine.
          State = -2;
          Builder.SetException(exception);
          return;
        }
        State = -2;
        Builder.SetResult();
      }

      [DebuggerHidden]
      void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }
  }

  [StructLayout(LayoutKind.Auto)]
  private partial struct TimelineMigrationStateMachine : IAsyncStateMachine
  {
    /// <summary>
    /// Fields keep this method's inputs, locals and pending awaiters between resumptions; State and
    /// MethodBuilder drive it as in ChangeLogWriteStateMachine.
    /// </summary>
    public int State;
    public AsyncTaskMethodBuilder<Tuple<ChangeLog, EntityKeyItem[]>> MethodBuilder;
    public Timeline Timeline;
    public MigrationStartupService Owner;
    public IDatabaseTransaction Transaction;
    public CancellationToken CancellationToken;
    public int ItemCount;
    public int BatchSize;
    private MigrationContext context;
    public SourceTimeline SourceTimeline;
    public Dictionary<int, int> IdMap;
    private IDisposable scope;
    private Dictionary<int, int> activityIdMap;
    private Dictionary<int, int> groupIdMap;
    private Dictionary<int, int> groupListIdMap;
    private Dictionary<int, string> groupNames;
    private Dictionary<string, int> groupKeys;
    private Dictionary<string, int> folderKeys;
    private Action<Change> changeHandler;
    private RandomSequence activitySequence;
    private RandomSequence groupSequence;
    private int processedCount;
    private IDisposable batchScope;
    private ConfiguredTaskAwaitable<SqlChangeLog>.ConfiguredTaskAwaiter changeLogAwaiter;
    private IEnumerator<SourceActivity[]> activityBatches;
    private IDisposable transactionScope;
    private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter taskAwaiter;
    private ConfiguredTaskAwaitable<Tuple<int, int>>.ConfiguredTaskAwaiter resultAwaiter;
  }
}

using System;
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
    async Task<Tuple<ChangeLog, EntityKeyItem[]>> Migrate(Timeline timeline, IDatabaseTransaction transaction,
        SourceTimeline sourceTimeline, Dictionary<int, int> idMap, int itemCount, int totalCount, CancellationToken cancellationToken)
    {
        var context = new MigrationContext
        {
            Timeline = timeline,
            Owner = this,
            Transaction = transaction,
            CancellationToken = cancellationToken
        };

        using (TraceScope.Begin(StringTable.Get(26305), null))
        {
            TraceScope.Value(StringTable.Get(26170), timeline.Id.ToString());

            if (itemCount == 0)
            {
                return null;
            }

            context.ProgressStep = progressReport.CreateStep(itemCount, IntConstants.Value(3) * itemCount / totalCount);

            context.ChangeLog = await targetCoreDatabase.GetChangeLog(transaction, timeline.Key, cancellationToken).ConfigureAwait(false);

            var tagIdMaps = new Dictionary<int, int>();
            var placeIdMaps = new Dictionary<int, int>();
            var activityIdMaps = new Dictionary<int, int>();
            var placeNames = new Dictionary<int, string>();
            context.Changes = new List<Change>();
            var tagIids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var placeIids = new Dictionary<string, int>();
            context.ChangeCount = 0;
            context.ProcessedCount = 0;
            context.EntityKeyItems = new List<EntityKeyItem>();

            Action<Change> steps = context.Step;

            var modifiedChanges = ProcessTags(sourceTimeline.Guid, timeline.Id, tagIdMaps, placeIdMaps, placeNames, tagIids, cancellationToken);

            RandomSequence firstHashcode = modifiedChanges.FirstOrDefault()?.GetHashcode();
            RandomSequence lastHashcode = modifiedChanges.LastOrDefault()?.GetHashcode();

            var maxChangeLogId = modifiedChanges.Any() ? modifiedChanges.Max(o => o.Id) : 0;

            modifiedChanges.Each(steps);

            var changeLogs = ProcessTimeline(sourceTimeline.Guid, sourceTimeline.Id, tagIdMaps, lastHashcode, maxChangeLogId, cancellationToken);

            {
                firstHashcode = firstHashcode ?? changeLogs.FirstOrDefault()?.GetHashcode();

                lastHashcode = changeLogs.LastOrDefault()?.GetHashcode()
                    ?? lastHashcode;

                maxChangeLogId = changeLogs.Any() ? changeLogs.Max(o => o.Id) : maxChangeLogId;
            }

            changeLogs.Each(steps);

            {
                var readScope = TraceScope.Begin(StringTable.Get(26145), null);
                Task saveTask = null;

                try
                {
                    var activityBatches = databaseReader.GetActivities(timelineId: sourceTimeline.Id, cancellationToken: cancellationToken).Batch(IntConstants.Get(17));

                    foreach (var batch in activityBatches)
                    {
                        readScope.Dispose();
                        readScope = null;

                        using (TraceScope.Begin(StringTable.Get(26131), null))
                        {
                            var activityChanges = ProcessActivities(sourceTimeline.Guid, timeline.Id, batch, tagIdMaps, placeIdMaps, activityIdMaps,
                                placeNames, tagIids, placeIids, idMap, lastHashcode, maxChangeLogId, cancellationToken);

                            firstHashcode = firstHashcode ?? activityChanges.First().GetHashcode();
                            lastHashcode = activityChanges.Last().GetHashcode();

                            maxChangeLogId = activityChanges.Max(o => o.Id);

                            activityChanges.Each(steps);
                        }

                        using (TraceScope.Begin(StringTable.Get(26141), null))
                        {
                            if (saveTask != null)
                            {
                                await saveTask.ConfigureAwait(false);
                            }
                        }

                        saveTask = Task.Run(() => context.SaveAsync(), cancellationToken);

                        readScope = TraceScope.Begin(StringTable.Get(26145), null);
                    }
                }
                finally
                {
                    readScope?.Dispose();
                }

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
                var saveResult = await SaveChanges(transaction, context.Changes, context.ChangeCount, context.ChangeLog.Id,
                    context.ChangeLog.ChangeLog.TimelineKey, true, cancellationToken).ConfigureAwait(false);

                context.ChangeCount = saveResult.Item1;
            }

            context.ProgressStep.Report(itemCount);

            if (firstHashcode != null)
            {
                var changeLog = new SqlChangeLog(
                    context.ChangeLog.ChangeLog.WithSequence(firstHashcode, lastHashcode, null).WithMaxChangeId(maxChangeLogId),
                    context.ChangeLog.Id);

                context.ChangeLog = await targetCoreDatabase.UpdateChangeLog(transaction, changeLog, cancellationToken).ConfigureAwait(false);
            }

            if (context.ChangeCount > 0)
            {
                await targetCoreDatabase.AddApplicationLogValue(transaction,
                    StringTable.Get(26124) + context.ChangeLog.ChangeLog.TimelineKey + StringTable.Get(26210),
                    context.ChangeCount, cancellationToken).ConfigureAwait(false);
            }

            return Tuple.Create(context.ChangeLog.ChangeLog, context.EntityKeyItems.ToArray());
        }
    }
}

/*
 * Reads group lists with their ordered group ids, and the activities recorded for one group.
 * SelectGroupLists runs two queries on one connection. It first builds a dictionary of each list's
 * group ids, then streams the lists and yields only those that have items in that dictionary.
 * SelectActivities streams one group's Coordinates rows in time order. It turns each row into an
 * activity whose end is its start plus the row's millisecond span.
 */
using System;
using Finkit.ManicTime.Shared.Database;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// params lets callers pass the list ids inline. They are joined into the IN lists of both
        /// queries.
        /// </summary>
        public IEnumerable<SourceGroupList> SelectGroupLists(CancellationToken cancellationToken, params int[] groupListIds)
        {
            // The trace scope and the connection stay open for the whole enumeration.
            using (TraceScope.Begin("SelectGroupLists", null))
            using (SqlCeConnection databaseConnection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Keeps only items of named lists, groups present in [GROUP] and the requested
                // list ids.
                string groupListItemQuery = @"
SELECT
    GLI.GroupListId,
    GLI.Position,
    GLI.GroupId

FROM 
    GroupListItem AS GLI

JOIN
    GroupList AS GL ON (GL.GroupListId = GLI.GroupListId)

WHERE
    GL.GroupListName IS NOT NULL
    AND GLI.GroupId IN (SELECT GroupId FROM [GROUP])
    AND GL.GroupListId IN (" + string.Join(",", groupListIds) + ")";

                // The query is fully read into memory before the second query runs. Rows (5,2,30)
                // and (5,1,10) give list 5 ⇒ [10, 30], ordered by Position.
                Dictionary<int, int[]> groupListItemDictionary = databaseConnection
                    .Query(groupListItemQuery)
                    .Select(objects => new
                    {
                        GroupListId = (int)objects[0],
                        Position = (int)objects[1],
                        Group = (int)objects[2]
                    })
                    .GroupBy(c => c.GroupListId)
                    .ToDictionary(c => c.Key, c => c.OrderBy(cc => cc.Position).Select(cc => cc.Group).ToArray());

                cancellationToken.ThrowIfCancellationRequested();
                string groupListQuery = @"
SELECT
    GL.GroupListId,
    GL.GroupListName,
    GL.UseTotal

FROM 
    GroupList AS GL

WHERE
    GL.GroupListName IS NOT NULL
    AND GL.GroupListId IN (" + string.Join(",", groupListIds) + ")";

                foreach (object[] objects in databaseConnection.Query(groupListQuery))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A list with no surviving items is not yielded, even when its row matched the
                    // list query.
                    if (groupListItemDictionary.ContainsKey((int)objects[0]))
                    {
                        // UseTotal is unboxed as bool, so the column must come back as a boolean.
                        yield return new SourceGroupList(
                            (int)objects[0],
                            (string)objects[1],
                            (bool)objects[2],
                            groupListItemDictionary[(int)objects[0]]
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Yields the activities of one group, ordered by timestamp and then by id so that rows
        /// with equal times keep a stable order.
        /// </summary>
        public IEnumerable<SourceActivity> SelectActivities(CancellationToken cancellationToken, int groupId)
        {
            using (SqlCeConnection databaseConnection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // groupId is formatted into the text as an integer.
                string query = @"
SELECT 
    C.CoordinatesId,
    C.GroupId,
    C.TimeStampUtc,
    C.TimeSpanMs
FROM 
    Coordinates AS C 
" + string.Format(@"WHERE
    C.GroupId = {0}
ORDER BY
    TimeStampUtc ASC,
    CoordinatesId ASC
", groupId);

                // The trace scope starts after the query text is built. It is disposed when the
                // first row arrives, so it times only the wait for the first row.
                IDisposable disposable = TraceScope.Begin("SelectActivities", null);
                try
                {
                    foreach (object[] values in databaseConnection.Query(query))
                    {
                        // Setting the variable to null keeps the finally block from disposing the
                        // scope a second time.
                        disposable?.Dispose();
                        disposable = null;

                        cancellationToken.ThrowIfCancellationRequested();
                        var startTime = ToDateTimeOffset((DateTime)values[2], (DateTime)values[2]);
                        // This query supplies no name, group list or text data, so those slots are
                        // null.
                        yield return new SourceActivity(
                            (int)values[0],
                            null,
                            (int)values[1],
                            null,
                            startTime,
                            startTime.AddMilliseconds(Convert.ToDouble(values[3])),
                            null
                        );
                    }
                }
                finally
                {
                    // Disposes the trace scope when there are no rows, or when enumeration stops
                    // before the first row.
                    disposable?.Dispose();
                }
            }
        }
    }
}

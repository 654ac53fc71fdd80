/*
 * Reads summary statistics from the ActivityRecords table of the source SQL CE database as lazy
 * sequences. Each method opens its own connection inside a trace scope, runs one aggregate query
 * and yields one result object per returned row. It checks the cancellation token once before the
 * query and again before each yield. Because these are iterator methods, nothing runs until the
 * caller starts enumerating, not even opening the connection. The trace scope and connection are
 * disposed when enumeration ends or the enumerator is disposed. Records with ActivityGroupId set
 * are counted apart from records where it is null.
 */
using System;
using Finkit.ManicTime.Shared.Database;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
using Shared.Storage;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// Covers only records that have an ActivityGroupId. The aggregate query has no GROUP BY,
        /// so it returns a single row and the sequence holds one element.
        /// </summary>
        public IEnumerable<SourceDbGroupStatistics> GetStatisticsByGroups(CancellationToken cancellationToken)
        {
            using (TraceScope.Begin("Reading source statistics", null))
            using (SqlCeConnection sqlConnection = OpenConnection(cancellationToken))
            {
                // This runs after the connection is opened but before the query, so a token
                // cancelled in the meantime stops the work before any SQL executes.
                cancellationToken.ThrowIfCancellationRequested();
                string sql = @"SELECT MIN(StartDate) as StartDate, MAX(EndDate) as EndDate FROM ActivityRecords WHERE ActivityGroupId IS NOT NULL";

                foreach (object[] dataRecord in sqlConnection.Query(sql))
                {
                    // Checked per row so a cancelled enumeration stops between yields, not only at
                    // the start.
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceDbGroupStatistics {
                        MinDate = (DateTime?)dataRecord[0],
                        MaxDate = (DateTime?)dataRecord[1]
                    };
                }
            }
        }
     
        /// <summary>
        /// MinDate, MaxDate and ActivityCount cover only records whose ActivityGroupId is null. The
        /// scalar subquery counts the records that do have a group, independent of the outer
        /// filter. For example, 10 records with 3 grouped give ActivityCount 7 and
        /// ChildActivityCount 3.
        /// </summary>
        public IEnumerable<SourceDbTopStatistics> GetStatisticsByTopLevel(CancellationToken cancellationToken)
        {
            using (TraceScope.Begin("Reading source statistics", null))
            using (SqlCeConnection sqlConnection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string sql = @"SELECT MIN(StartDate) as StartDate, MAX(EndDate) as EndDate, COUNT(*) AS ActivityCount, (SELECT COUNT(*) FROM ActivityRecords WHERE ActivityGroupId IS NOT NULL) AS ChildActivityCount FROM ActivityRecords WHERE ActivityGroupId IS NULL";

                foreach (object[] dataRecord in sqlConnection.Query(sql))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The indexes follow the SELECT order. The (int) unboxing casts need the
                    // driver to return the counts as Int32; any other boxed numeric type throws
                    // InvalidCastException.
                    yield return new SourceDbTopStatistics {
                        MinDate = (DateTime?)dataRecord[0],
                        MaxDate = (DateTime?)dataRecord[1],
                        ActivityCount = (int)dataRecord[2],
                        ChildActivityCount = (int)dataRecord[3]
                    };
                }
            }
        }

        /// <summary>
        /// Returns three rows: every record, records with a group, and records without one. For
        /// example, 10 records with 3 grouped give ActivityCount 10, 3 and 7.
        /// DistinctActivitiesCount counts the distinct ActivityNameId values within each subset.
        /// UNION would merge identical rows, but the GroupName literal differs in each branch, so
        /// all three rows survive. UNION has no ORDER BY, so the row order is not fixed.
        /// </summary>
        public IEnumerable<SourceDbGroupStatisticsGroup> GetStatisticsGroup(CancellationToken cancellationToken)
        {
            using (TraceScope.Begin("Reading source statistics groups", null))
            using (SqlCeConnection sqlConnection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string sql = @"
SELECT N'All'    AS GroupName, MIN(StartDate) AS StartDate, MAX(EndDate) AS EndDate, COUNT(*) AS ActivityCount, COUNT(DISTINCT(ActivityNameId)) AS DistinctActivitiesCount FROM ActivityRecords 
UNION
SELECT N'Group'  AS GroupName, MIN(StartDate) AS StartDate, MAX(EndDate) AS EndDate, COUNT(*) AS ActivityCount, COUNT(DISTINCT(ActivityNameId)) AS DistinctActivitiesCount FROM ActivityRecords WHERE ActivityGroupId IS NOT NULL 
UNION
SELECT N'Leaf'   AS GroupName, MIN(StartDate) AS StartDate, MAX(EndDate) AS EndDate, COUNT(*) AS ActivityCount, COUNT(DISTINCT(ActivityNameId)) AS DistinctActivitiesCount FROM ActivityRecords WHERE ActivityGroupId IS NULL 
";

                foreach (object[] dataRecord in sqlConnection.Query(sql))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Indexes start at 1 because column 0 holds the group label literal.
                    yield return new SourceDbGroupStatisticsGroup {
                        MinDate = (DateTime?)dataRecord[1],
                        MaxDate = (DateTime?)dataRecord[2],
                        ActivityCount = (int)dataRecord[3],
                        DistinctActivitiesCount = (int)dataRecord[4]
                    };
                }
            }
        }
    }
}

/*
 * Reads the raw rows of the STATISTICS and GROUPBASE tables as lazy sequences. Each SELECT is
 * built from the target class's TableName and Columns, and each value is then taken by position.
 * Cancellation is checked before the connection opens and again before every row. The connection
 * and trace scope are released when enumeration finishes or is abandoned.
 */
using System;
using Finkit.ManicTime.Shared.Database;
using System.Collections.Generic;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        public IEnumerable<SourceDbStatistics> ReadSourceDbStatistics(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (TraceScope.Begin("Reading statistics", null))
            using (var conn = OpenConnection(cancellationToken))
            {
                // The column order in Columns fixes the row indexes. The query becomes SELECT
                // statisticsId, type, period, value, priority, icon, isDisabled FROM STATISTICS.
                // So row[1] is type and fills Cls, row[2] is period and fills Text, and row[3] is
                // value and fills Name. Reordering Columns shifts every mapping below.
                var cmdText = $"SELECT {String.Join(", ", SourceDbStatistics.Columns)} FROM {SourceDbStatistics.TableName}";

                foreach (var row in conn.Query(cmdText))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceDbStatistics
                    {
                        Id = row[0].AsStringOrNull(),
                        Cls = row[1].AsIntegerOrNull(),
                        Text = row[2].AsStringOrNull(),
                        Name = row[3].AsStringOrNull(),
                        Priority = row[4].AsIntegerOrNull(),
                        Icon = row[5].AsStringOrNull(),
                        IsDisabled = row[6].AsBoolean(),
                    };
                }
            }
        }

        public IEnumerable<SourceDbStatisticsGroup> ReadSourceDbStatisticsGroup(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (TraceScope.Begin("Reading statistics groups", null))
            using (var conn = OpenConnection(cancellationToken))
            {
                // GROUPBASE columns come in a different order than the statistics columns:
                // isDisabled is index 4 and icon index 5. The key column at index 3 fills Name,
                // not the Key property.
                var cmdText = $"SELECT {String.Join(", ", SourceDbStatisticsGroup.Columns)} FROM {SourceDbStatisticsGroup.TableName}";

                foreach (var row in conn.Query(cmdText))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceDbStatisticsGroup
                    {
                        Id = row[0].AsStringOrNull(),
                        Cls = row[1].AsIntegerOrNull(),
                        Text = row[2].AsStringOrNull(),
                        Name = row[3].AsStringOrNull(),
                        IsDisabled = row[4].AsBoolean(),
                        Icon = row[5].AsStringOrNull(),
                        ParentId = row[6].AsStringOrNull(),
                        IsSecondaryLocation = row[7].AsBoolean(),
                    };
                }
            }
        }
    }
}

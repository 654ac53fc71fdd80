using System;
using System.Collections.Generic;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
using ManicTime.Client.Win.Migrator.Tools.Database;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        public IEnumerable<SourceDbStatistics> ReadSourceDbStatistics(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (PerformanceLog.Measure("Reading statistics", null))
            using (var conn = OpenConnection(cancellationToken))
            {
                var cmdText = $"SELECT {String.Join(", ", SourceDbStatistics.Columns)} FROM {SourceDbStatistics.TableName}";

                foreach (var row in conn.ReadRows(cmdText))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceDbStatistics
                    {
                        Id = row[0].ReadString(),
                        Cls = row[1].ReadInt32Nullable(null),
                        Text = row[2].ReadString(),
                        Name = row[3].ReadText(),
                        Priority = row[4].ReadInt32Nullable(null),
                        Icon = row[5].ReadString(),
                        IsDisabled = row[6].ReadBoolean(),
                    };
                }
            }
        }

        public IEnumerable<SourceDbStatisticsGroup> ReadSourceDbStatisticsGroup(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (PerformanceLog.Measure("Reading statistics groups", null))
            using (var conn = OpenConnection(cancellationToken))
            {
                var cmdText = $"SELECT {String.Join(", ", SourceDbStatisticsGroup.Columns)} FROM {SourceDbStatisticsGroup.TableName}";

                foreach (var row in conn.ReadRows(cmdText))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceDbStatisticsGroup
                    {
                        Id = row[0].ReadString(),
                        Cls = row[1].ReadInt32Nullable(null),
                        Text = row[2].ReadString(),
                        Name = row[3].ReadString(),
                        IsDisabled = row[4].ReadBoolean(),
                        Icon = row[5].ReadString(),
                        ParentId = row[6].ReadString(),
                        IsSecondaryLocation = row[7].ReadBoolean(),
                    };
                }
            }
        }
    }
}

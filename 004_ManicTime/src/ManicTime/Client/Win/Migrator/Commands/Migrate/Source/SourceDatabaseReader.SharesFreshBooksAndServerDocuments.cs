/*
 * Reads timeline shares and JSON documents kept in the ServerDocument table of the source database
 * as lazy sequences. Each method opens its own connection inside a trace scope named after the
 * method and runs one query. It then maps each row either field by field or by deserializing the
 * value column with Newtonsoft.Json and overwriting identity fields from other columns.
 * Cancellation is checked once, after connecting and before the query. After that, a running
 * enumeration continues to the last row.
 */
using Autofac;
using System;
using Finkit.ManicTime.Shared.Database;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks;
using Newtonsoft.Json;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;
using Shared.Storage;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    /// <summary>
    /// Reads data from SQL CE source database
    /// </summary>
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// Rows come ordered by YearCreated, then WeekNumber, then TimelineId, so callers see
        /// shares grouped by year and week.
        /// </summary>
        public IEnumerable<SourceTimelineShare> TimelineShares(CancellationToken cancellationToken)
        {
            using (TraceScope.Begin(nameof(TimelineShares), null))
            using (SqlCeConnection connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var commandQuery = @"SELECT YearCreated, WeekNumber, TimelineId, OwnerTimelineId, GrantedTimelineId FROM TimelineShare ORDER BY YearCreated, WeekNumber, TimelineId";
                foreach (var record in connection.Query(commandQuery))
                {
                    // Only five fields are filled here; ServerId, ServerUri, TimelineKey and
                    // Username keep their defaults. Convert.ToString turns a null or DBNull owner
                    // or granted id into an empty string. Convert.ToInt32 on a DBNull throws
                    // InvalidCastException.
                    yield return new SourceTimelineShare
                    {
                        YearCreated = Convert.ToInt32(record[0]),
                        WeekNumber = Convert.ToInt32(record[1]),
                        TimelineId = Convert.ToInt32(record[2]),
                        OwnerTimelineId = Convert.ToString(record[3], null),
                        GrantedTimelineId = Convert.ToString(record[4], null),
                    };
                }
            }
        }


        /// <summary>
        /// Only ServerDocument rows whose Type equals the FreshBooks document type are read. The
        /// JSON in the value column supplies the token and export fields.
        /// </summary>
        public IEnumerable<SourceFreshBooksDailyTimeEntryPerProjectDocument> FreshBooksDailyTimeEntryPerProject(CancellationToken cancellationToken)
        {
            using (TraceScope.Begin(nameof(FreshBooksDailyTimeEntryPerProject), null))
            using (SqlCeConnection connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var commandQuery = @"SELECT [key], [value], [RangeStart] FROM [ServerDocument] WHERE [Type] = 'FreshBooksDailyTimeEntryPerProject'";
                foreach (var record in connection.Query(commandQuery))
                {
                    var value = Convert.ToString(record[1], null);
                    var document = JsonConvert.DeserializeObject<SourceFreshBooksDailyTimeEntryPerProjectDocument>(value, new JsonSerializerSettings());
                    // Key and RangeStart come from their own columns and overwrite whatever the
                    // JSON carried for those properties.
                    document.Key = Convert.ToString(record[0], null);
                    document.RangeStart = Convert.ToString(record[2], null);
                    yield return document;
                }
            }

        }

        /// <summary>
        /// Reads every ServerDocument row regardless of Type and deserializes each value column as
        /// a server document.
        /// </summary>
        public IEnumerable<SourceServerDocument> ServerDocuments(CancellationToken cancellationToken)
        {
            using (TraceScope.Begin(nameof(ServerDocuments), null))
            using (SqlCeConnection connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var commandQuery = @"SELECT [key], [value], [RangeStart], [Type] FROM [ServerDocument]";
                foreach (var record in connection.Query(commandQuery))
                {
                    var value = Convert.ToString(record[1]);
                    var document = JsonConvert.DeserializeObject<SourceServerDocument>(value, new JsonSerializerSettings());
                    // The key column becomes Id through Convert.ToInt32, so it must hold a number
                    // or numeric text; other text throws FormatException. ServerId keeps whatever
                    // the JSON supplied.
                    document.Id = Convert.ToInt32(record[0]);
                    yield return document;
                }
            }

        }
    }

}

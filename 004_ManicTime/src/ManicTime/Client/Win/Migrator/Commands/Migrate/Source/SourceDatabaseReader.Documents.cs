/*
 * Reads migration inputs from a SQL Server Compact source database, each public method on its own
 * connection from OpenConnection. The single-document getters read one scalar JSON string and
 * deserialize it, returning null when the query returns null. The collection getters are
 * iterators. Their connection opens on the first MoveNext and stays open until enumeration ends or
 * the enumerator is disposed. They check cancellation on every row and map each row's columns by
 * position, either as literal indexes or as constants from SourceDatabaseReaderConstants.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.QuickBooksExport;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using Finkit.ManicTime.Shared.Database;
using Newtonsoft.Json;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// Returns null when the query yields no value.
        /// </summary>
        public SourceLastPomodoroTag GetLastPomodoroTag(
            CancellationToken cancellationToken)
        {
            // The trace scope covers the whole call, including opening the connection and
            // deserializing.
            using (TraceScope.Begin())
            {
                // Each call opens its own connection and disposes it when the using block ends, so
                // calls share no connection state.
                using (var connection = this.OpenConnection(cancellationToken))
                {
                    // Cancellation is checked again after the connection opens, so a cancel during
                    // opening stops the call before the query runs.
                    cancellationToken.ThrowIfCancellationRequested();

                    const string sql = "ManicTime/Api/SourceDatabaseReader/_SelectLastPomodoroTag";

                    // ExecuteScalar takes the first column of the first row as a string.
                    var json = connection.ExecuteScalar<string>(sql);

                    // A null result returns null instead of being passed to Json.NET.
                    // Deserialization uses default JsonSerializerSettings.
                    return json == null ? null : JsonConvert.DeserializeObject<SourceLastPomodoroTag>(json, new JsonSerializerSettings());
                }
            }
        }

        /// <summary>
        /// Same pattern as GetLastPomodoroTag: one JSON scalar, deserialized, or null when the
        /// query returns none.
        /// </summary>
        public SourceRecentSearches GetRecentSearches(
            CancellationToken cancellationToken)
        {
            using (TraceScope.Begin())
            {
                using (var connection = this.OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    const string sql = "ManicTime/Api/SourceDatabaseReader/_SelectRecentSearches";

                    var json = connection.ExecuteScalar<string>(sql);

                    return json == null ? null : JsonConvert.DeserializeObject<SourceRecentSearches>(json, new JsonSerializerSettings());
                }
            }
        }

        /// <summary>
        /// Same single-scalar JSON pattern, producing the QuickBooks export settings or null.
        /// </summary>
        public SourceQuickBooksExportSettings GetQuickBooksExportSettings(
            CancellationToken cancellationToken)
        {
            using (TraceScope.Begin())
            {
                using (var connection = this.OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    const string sql = "ManicTime/Api/SourceDatabaseReader/_SelectQuickBooksExportSettings";

                    var json = connection.ExecuteScalar<string>(sql);

                    return json == null ? null : JsonConvert.DeserializeObject<SourceQuickBooksExportSettings>(json, new JsonSerializerSettings());
                }
            }
        }

        /// <summary>
        /// Nothing runs until the caller enumerates. The connection then stays open across every
        /// yield, so callers must finish or dispose the enumeration to release it. This method
        /// opens no trace scope.
        /// </summary>
        public IEnumerable<SourceTagSourceInstanceDocument> GetTagSourceInstanceDocuments(
            CancellationToken cancellationToken)
        {
            using (var connection = this.OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // language=sql
                const string sql = "ManicTime/Api/SourceDatabaseReader/_SelectTagSourceInstances";

                // The enumerator is held in a using block so that the query result is disposed
                // even when the caller stops early.
                using (var enumerator = connection.Query(sql).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        // Each row arrives as an object array and is read by column position.
                        var parameters = (object[])enumerator.Current;

                        // Checking per row lets a long read stop between rows, not only before the
                        // query.
                        cancellationToken.ThrowIfCancellationRequested();

                        // Columns 0, 1, 2 and 4 are read as integers and columns 3 and 5 may be
                        // null. This order must match both the query's column order and the
                        // constructor's parameter order.
                        yield return new SourceTagSourceInstanceDocument(
                            parameters[0].AsInteger(),
                            parameters[1].AsInteger(),
                            parameters[2].AsInteger(),
                            parameters[3].AsStringOrNull(),
                            parameters[4].AsInteger(),
                            parameters[5].AsStringOrNull());
                    }
                }
            }
        }

        /// <summary>
        /// Same iterator pattern as GetTagSourceInstanceDocuments. Column 2 goes through AsString
        /// and column 3 through AsStringOrNull, so only column 3 is read with the null-tolerant
        /// helper.
        /// </summary>
        public IEnumerable<SourceTagSourceInstanceCacheDocument> GetTagSourceInstanceCacheDocuments(
            CancellationToken cancellationToken)
        {
            using (var connection = this.OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // language=sql
                const string sql = "ManicTime/Api/SourceDatabaseReader/_SelectTagSourceCaches";

                using (var enumerator = connection.Query(sql).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        var parameters = (object[])enumerator.Current;

                        cancellationToken.ThrowIfCancellationRequested();

                        yield return new SourceTagSourceInstanceCacheDocument(
                            parameters[0].AsInteger(),
                            parameters[1].AsInteger(),
                            parameters[2].AsString(),
                            parameters[3].AsStringOrNull());
                    }
                }
            }
        }

        /// <summary>
        /// Column positions come from SourceDatabaseReaderConstants, so changing the query's column
        /// order requires changing those constants as well.
        /// </summary>
        public IEnumerable<SourceServer> GetServers(
            CancellationToken cancellationToken)
        {
            using (TraceScope.Begin())
            {
                using (var connection = this.OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // language=sql
                    const string sql = "ManicTime/Api/SourceDatabaseReader/_SelectServers";

                    using (var enumerator = connection.Query(sql).GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            var parameters = (object[])enumerator.Current;

                            cancellationToken.ThrowIfCancellationRequested();

                            yield return new SourceServer(
                                parameters[SourceDatabaseReaderConstants._SelectServers.Results.Id].AsInteger(),
                                parameters[SourceDatabaseReaderConstants._SelectServers.Results.IpAddress].AsString(),
                                parameters[SourceDatabaseReaderConstants._SelectServers.Results.Port].AsInteger(),
                                parameters[SourceDatabaseReaderConstants._SelectServers.Results.UserId].AsInteger());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The init vector and the encrypted password are passed on as base64 strings without being
        /// decoded here.
        /// </summary>
        public IEnumerable<SourceServerDocument> GetServerDocuments(
            CancellationToken cancellationToken)
        {
            using (TraceScope.Begin())
            {
                using (var connection = this.OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // language=sql
                    const string sql = "ManicTime/Api/SourceDatabaseReader/_SelectServerDocuments";

                    using (var enumerator = connection.Query(sql).GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            var parameters = (object[])enumerator.Current;

                            cancellationToken.ThrowIfCancellationRequested();

                            yield return new SourceServerDocument(
                                parameters[SourceDatabaseReaderConstants._SelectServerDocuments.Results.Id].AsInteger(),
                                parameters[SourceDatabaseReaderConstants._SelectServerDocuments.Results.FriendlyName]
                                    .AsString(),
                                parameters[SourceDatabaseReaderConstants._SelectServerDocuments.Results.Username]
                                    .AsString(),
                                parameters[SourceDatabaseReaderConstants._SelectServerDocuments.Results.InitVectorBase64]
                                    .AsString(),
                                parameters[SourceDatabaseReaderConstants._SelectServerDocuments.Results
                                    .PasswordEncryptedBase64].AsString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The timeline short id is read as a nullable integer and every string column may be null,
        /// so partly filled shares are still yielded.
        /// </summary>
        public IEnumerable<SourceTimelineShare> GetTimelineShares(
            CancellationToken cancellationToken)
        {
            using (TraceScope.Begin())
            {
                using (var connection = this.OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // language=sql
                    const string sql = "ManicTime/Api/SourceDatabaseReader/_SelectTimelineShares";

                    using (var enumerator = connection.Query(sql).GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            var parameters = (object[])enumerator.Current;

                            cancellationToken.ThrowIfCancellationRequested();

                            yield return new SourceTimelineShare(
                                parameters[SourceDatabaseReaderConstants._SelectTimelineShares.Results.Id].AsInteger(),
                                parameters[SourceDatabaseReaderConstants._SelectTimelineShares.Results
                                        .TimelineShortId].AsIntegerOrNull(),
                                parameters[SourceDatabaseReaderConstants._SelectTimelineShares.Results.ServerUri]
                                    .AsStringOrNull(),
                                parameters[SourceDatabaseReaderConstants._SelectTimelineShares.Results.TimelineId]
                                    .AsStringOrNull(),
                                parameters[SourceDatabaseReaderConstants._SelectTimelineShares.Results.Username]
                                    .AsStringOrNull());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields FreshBooks export documents row by row. The tokens, account name and client email
        /// may be null, while the expiry and the invoice flag are read with the non-null helpers.
        /// </summary>
        public IEnumerable<SourceFreshBooksDailyTimeEntryPerProjectDocument> GetFreshBooksDailyTimeEntryPerProjectDocuments(
            CancellationToken cancellationToken)
        {
            using (TraceScope.Begin())
            {
                using (var connection = this.OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // language=sql
                    const string sql = "ManicTime/Api/SourceDatabaseReader/_SelectFreshBooksDailyTimeEntryPerProject";

                    using (var enumerator = connection.Query(sql).GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            var parameters = (object[])enumerator.Current;

                            cancellationToken.ThrowIfCancellationRequested();

                            // ExpirationUtc is read as a DateTime and wrapped by the
                            // DateTimeOffset(DateTime) constructor. That constructor sets the
                            // offset from the DateTime's Kind: zero for Utc, the local offset for
                            // Local or Unspecified.
                            yield return new SourceFreshBooksDailyTimeEntryPerProjectDocument(
                                parameters[SourceDatabaseReaderConstants._SelectFreshBooksDailyTimeEntryPerProject.Results.Id].AsInteger(),
                                parameters[SourceDatabaseReaderConstants._SelectFreshBooksDailyTimeEntryPerProject.Results.AccessToken].AsStringOrNull(),
                                parameters[SourceDatabaseReaderConstants._SelectFreshBooksDailyTimeEntryPerProject.Results.RefreshToken].AsStringOrNull(),
                                new DateTimeOffset(parameters[SourceDatabaseReaderConstants._SelectFreshBooksDailyTimeEntryPerProject.Results.ExpirationUtc].AsDateTime()),
                                parameters[SourceDatabaseReaderConstants._SelectFreshBooksDailyTimeEntryPerProject.Results.ExportAccountName].AsStringOrNull(),
                                parameters[SourceDatabaseReaderConstants._SelectFreshBooksDailyTimeEntryPerProject.Results.ClientEmail].AsStringOrNull(),
                                parameters[SourceDatabaseReaderConstants._SelectFreshBooksDailyTimeEntryPerProject.Results.CreateInvoice].AsBoolean());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the value the sequence query yields for the named sequence, or null when it
        /// yields none.
        /// </summary>
        public int? GetSequenceValue(
            string sequenceName,
            CancellationToken cancellationToken)
        {
            // The sequence name is recorded with the trace scope.
            using (TraceScope.Begin(data: new { sequenceName }))
            {
                using (var connection = this.OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    const string sql = "ManicTime/Api/SourceDatabaseReader/_GetNextSequenceValue";

                    // The sequence name is sent as a named parameter, with its name taken from
                    // SourceDatabaseReaderConstants, not written into the command text.
                    var nextSequenceValue = connection.ExecuteScalar<int?>(
                        sql,
                        new KeyValuePair<string, object>(
                            SourceDatabaseReaderConstants._GetNextSequenceValue.Params.SequenceName,
                            sequenceName));

                    return nextSequenceValue;
                }
            }
        }

        /// <summary>
        /// Opens a new connection from the stored connection string and hands ownership to the
        /// caller, who must dispose it. Cancellation is checked only before opening.
        /// </summary>
        private SqlCeConnection OpenConnection(
            CancellationToken cancellationToken)
        {
            using (TraceScope.Begin())
            {
                cancellationToken.ThrowIfCancellationRequested();

                var connection = new SqlCeConnection(this.connectionString);
                connection.Open();
                return connection;
            }
        }
    }
}

/*
 * Reads one timeline's activities from SQL Server Compact. CreateReader opens its own connection
 * and returns a reader ordered by STARTUTC then ID. Parse turns the reader's current row into a
 * SourceActivity, so the caller must call Read before each Parse and dispose the reader at the
 * end. Each time is stored as a local and a UTC column and rebuilt as a DateTimeOffset whose
 * offset is local minus UTC.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;
using System.Threading;
using Newtonsoft.Json;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        /// <summary>The schema of the local document tables (the SQL Server Compact schema prefix).</summary>
        private const string _localDocumentSchema = "dbo";

        /// <summary>
        /// Returns new settings on each call, so one caller's changes never reach another caller.
        /// </summary>
        private static JsonSerializerSettings GetSerializerSettings() => new JsonSerializerSettings();

        /// <summary>A time stored as its local and its UTC value.</summary>
        private static DateTimeOffset ToDateTimeOffset(DateTime local, DateTime utc) =>
            new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), local - utc);
    }

    /// <summary>Reads the activities of one timeline from its activity table.</summary>
    public class SourceActivityBuilder
    {
        private readonly int _timelineId;
        private readonly string _connectionString;

        public SourceActivityBuilder(int timelineId, string connectionString)
        {
            _timelineId = timelineId;
            _connectionString = connectionString;
        }

        public IDataReader CreateReader(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var connection = new SqlCeConnection(_connectionString);
            connection.Open();
            var command = connection.CreateCommand();
            // The int id is formatted into the table name, so timeline 3 reads ACTIVITY_TL3.
            // Ordering by ID breaks ties between equal start times.
            command.CommandText = $"SELECT ID, NAME, GROUPID, GROUPLISTID, STARTLOCAL, STARTUTC, ENDLOCAL, ENDUTC, TEXTDATA FROM ACTIVITY_TL{_timelineId} ORDER BY STARTUTC, ID";
            // CloseConnection makes disposing the reader close this connection. Nothing else holds
            // a reference to the connection.
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }

        public SourceActivity Parse(IDataReader reader, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Local 10:00 with UTC 08:00 gives 10:00 +02:00. The Unspecified kind is needed
            // because DateTimeOffset rejects a Local or Utc DateTime whose offset differs from
            // that kind's offset. The offset must also be whole minutes within ±14 hours.
            DateTimeOffset Time(int local, int utc) =>
                new DateTimeOffset(DateTime.SpecifyKind(reader.GetDateTime(local), DateTimeKind.Unspecified), reader.GetDateTime(local) - reader.GetDateTime(utc));
            // Column positions follow the SELECT list. NAME and TEXTDATA become null for a
            // database null through "as string", and the two group ids become null through
            // IsDBNull.
            return new SourceActivity(Convert.ToInt32(reader[0]), reader[1] as string,
                reader.IsDBNull(2) ? (int?)null : Convert.ToInt32(reader[2]), reader.IsDBNull(3) ? (int?)null : Convert.ToInt32(reader[3]),
                Time(4, 5), Time(6, 7), reader[8] as string);
        }
    }
}

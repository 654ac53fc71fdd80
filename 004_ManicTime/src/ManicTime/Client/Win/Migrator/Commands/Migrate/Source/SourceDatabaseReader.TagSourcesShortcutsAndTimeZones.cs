/*
 * Reads JSON documents from the tagsourceinstances, tagshortcuts and timezones tables as lazy
 * sequences. Every row is deserialized with the settings from GetSerializerSettings. Each method
 * opens a trace scope, checks cancellation and only then opens a connection. It yields one
 * document per row with no further cancellation checks. The scope and connection stay open until
 * enumeration ends or the enumerator is disposed.
 */
using System;
using Finkit.ManicTime.Shared.Database;
using System.Collections.Generic;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets;
using Newtonsoft.Json;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// The documentBase64 column text is passed as it stands to the JSON deserializer. The row
        /// id then overwrites any Id the document carried.
        /// </summary>
        public IEnumerable<SourceTagSourceInstanceDocument> GetTagSources(
            CancellationToken cancellationToken)
        {
            const string query = @"
SELECT
  [id]
 ,[documentBase64]
FROM
  [tagsourceinstances]";

            using (TraceScope.Begin(nameof(GetTagSources), null))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The connection is opened only after the cancellation check, so an already
                // cancelled token opens nothing.
                using (var connection = OpenConnection(cancellationToken))
                {
                    foreach (var row in connection.Query(query))
                    {
                        var document = JsonConvert.DeserializeObject<SourceTagSourceInstanceDocument>(
                            Convert.ToString(row[1], null),
                            GetSerializerSettings());

                        document.Id = Convert.ToInt32(row[0]);

                        yield return document;
                    }
                }
            }
        }

        /// <summary>
        /// Only the document column is read, so each shortcut is exactly what its JSON holds, with
        /// no id from the table.
        /// </summary>
        public IEnumerable<SourceTagShortcut> GetTagShortcutDocuments(CancellationToken cancellationToken)
        {
            const string query = @"
SELECT
  [document]
FROM
  [tagshortcuts]";

            using (TraceScope.Begin(nameof(GetTagShortcutDocuments), null))
            {
                cancellationToken.ThrowIfCancellationRequested();

                using (var connection = OpenConnection(cancellationToken))
                {
                    foreach (var row in connection.Query(query))
                    {
                        yield return JsonConvert.DeserializeObject<SourceTagShortcut>(
                            Convert.ToString(row[0], null),
                            GetSerializerSettings());
                    }
                }
            }
        }

        /// <summary>
        /// Each timezones row is deserialized from its document column at index 1 into a
        /// SourceTimeSheet. The id column at index 0 is selected but not copied onto the result.
        /// </summary>
        public IEnumerable<SourceTimeSheet> GetTimeZones(CancellationToken cancellationToken)
        {
            const string query = @"
SELECT
  [id]
 ,[document]
FROM
  [timezones]";

            using (TraceScope.Begin(nameof(GetTimeZones), null))
            {
                cancellationToken.ThrowIfCancellationRequested();

                using (var connection = OpenConnection(cancellationToken))
                {
                    foreach (var row in connection.Query(query))
                    {
                        yield return JsonConvert.DeserializeObject<SourceTimeSheet>(
                            Convert.ToString(row[1], null),
                            GetSerializerSettings());
                    }
                }
            }
        }
    }
}

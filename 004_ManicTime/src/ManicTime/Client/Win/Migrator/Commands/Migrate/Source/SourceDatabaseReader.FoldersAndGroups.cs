/*
 * Reads folders by name and groups by id or by name from the source database. Each method is an
 * iterator that opens its own connection and trace scope, held through C# 8 using declarations
 * until enumeration ends. Names are quoted into the SQL text with embedded single quotes doubled,
 * and ids are joined as integers. Row values are cast directly to the constructor's types, so each
 * column's stored type must match its cast.
 */
using Finkit.ManicTime.Shared;
using System;
using Finkit.ManicTime.Shared.Database;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// The trace scope and the connection are disposed when the iterator finishes or the caller
        /// disposes it.
        /// </summary>
        public IEnumerable<SourceFolder> GetFolders(CancellationToken cancellationToken, string[] folderNames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var disposable = TraceScope.Begin("GetFolders", null);
            using var connection = OpenConnection(cancellationToken);

            // Each name is wrapped in single quotes with inner quotes doubled: O'Neil becomes
            // 'O''Neil'. A null name concatenates as empty and gives ''.
            var sql = "SELECT Id, Name, Created, Updated FROM Folder WHERE Name IN ("
                      + string.Join(",", folderNames.Select(name => "'" + name?.Replace("'", "''") + "'"))
                      + ")";

            foreach (var row in connection.Query(sql))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Direct casts need Id and Name to come back as strings and Created and Updated as
                // nullable dates.
                yield return new SourceFolder((string)row[0], (string)row[1], (DateTime?)row[2], (DateTime?)row[3]);
            }
        }

        /// <summary>
        /// Looks groups up by id. The ids are joined with commas into the IN list, so [3, 8] gives
        /// IN (3,8).
        /// </summary>
        public IEnumerable<SourceGroup> GetGroups(CancellationToken cancellationToken, int[] groupIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var disposable = TraceScope.Begin("GetGroups", null);
            using var connection = OpenConnection(cancellationToken);

            // Uses the parent group's name when a parent row exists and the group's own name
            // otherwise.
            const string projectNameColumn = "ISNULL(p.[Name], g.[Name])";

            // The sixth column is a literal null and fills the constructor's DateTime? slot.
            var sql = $@"SELECT g.Id, g.[Type], g.ActivityClassification, g.[Name], {projectNameColumn}, 
                              null, g.[Description], g.[Color], g.MergeOption, g.RFIDNumber
                          FROM [Group] g
                          LEFT JOIN [Group] p ON g.ParentId = p.Id
                          WHERE g.Id IN (" + string.Join(",", groupIds) + ")";

            foreach (var row in connection.Query(sql))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // MergeOption is unboxed as a byte before the enum cast, so the column must come
                // back as a byte or the unboxing throws InvalidCastException.
                yield return new SourceGroup(
                  (string)row[0],
                  (string)row[1],
                  (string)row[2],
                  (string)row[3],
                  (string)row[4],
                  (DateTime?)row[5],
                  (string)row[6],
                  (string)row[7],
                  (MergeOption)(byte)row[8],
                  (string)row[9]);
            }
        }

        /// <summary>
        /// Same query as the id overload, but it filters on group name, quoted the same way as in
        /// GetFolders.
        /// </summary>
        public IEnumerable<SourceGroup> GetGroups(CancellationToken cancelToken, string[] groupNames)
        {
            cancelToken.ThrowIfCancellationRequested();
            using var disposable = TraceScope.Begin("GetGroups", null);
            using var connection = OpenConnection(cancelToken);

            const string projectNameColumn = "ISNULL(p.[Name], g.[Name])";

            var sql = $@"SELECT g.Id, g.[Type], g.ActivityClassification, g.[Name], {projectNameColumn}, 
                              null, g.[Description], g.[Color], g.MergeOption, g.RFIDNumber
                          FROM [Group] g
                          LEFT JOIN [Group] p ON g.ParentId = p.Id
                          WHERE g.[Name] IN ("
                      + string.Join(",", groupNames.Select(name => "'" + name?.Replace("'", "''") + "'"))
                      + ")";

            foreach (var row in connection.Query(sql))
            {
                cancelToken.ThrowIfCancellationRequested();
                yield return new SourceGroup(
                  (string)row[0],
                  (string)row[1],
                  (string)row[2],
                  (string)row[3],
                  (string)row[4],
                  (DateTime?)row[5],
                  (string)row[6],
                  (string)row[7],
                  (MergeOption)(byte)row[8],
                  (string)row[9]);
            }
        }
    }
}

/*
 * Reads SourceFolder rows, folder and definition ids and paths, either for one folder id or for a
 * list of ids. Both methods are iterators on their own connection and skip definitions that have a
 * DisabledAt value. The ids are formatted into the SQL text as integers, so no query parameters
 * are sent.
 */
using System;
using Finkit.ManicTime.Shared.Database;
using System.Collections.Generic;
using System.Threading;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// Yields the rows for one folder id whose definition is not disabled.
        /// </summary>
        private IEnumerable<SourceFolder> ReadSourceFolder(
            int folderId,
            CancellationToken cancellationToken)
        {
            using (TraceScope.Begin("[SourceDatabaseReader] Reading source folders.", null))
            {
                // Cancellation is checked before the connection opens and again for each row.
                cancellationToken.ThrowIfCancellationRequested();
                using (var sqlCeConnection = OpenConnection(cancellationToken))
                {
                    const string SELECT =
                        "SELECT sf.SourceFolderId,sf.Path,sfd.SourceFolderDefinitionId,sfd.Path FROM SourceFolder sf RIGHT JOIN SourceFolderDefinition sfd ON sf.SourceFolderDefinitionId=sfd.SourceFolderDefinitionId WHERE sfd.DisabledAt IS NULL AND sf.SourceFolderId={0}";
                    // An int formats to digits and an optional sign, so folderId 42 gives
                    // SourceFolderId=42.
                    var query = string.Format(SELECT, folderId);
                    // An empty parameter array is passed because the id is already written into
                    // the text.
                    using (var enumerator = sqlCeConnection.Query(query, Array.Empty<KeyValuePair<string, object>>()).GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            var item = enumerator.Current;
                            cancellationToken.ThrowIfCancellationRequested();
                            // Columns are folder id, folder path, definition id and definition
                            // path, converted with Convert and a null format provider.
                            yield return new SourceFolder(
                                Convert.ToInt32(item[0]),
                                Convert.ToString(item[1], null),
                                Convert.ToInt32(item[2]),
                                Convert.ToString(item[3], null));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same as ReadSourceFolder, but for several ids: [4, 9] becomes IN (4,9). Callers pass at
        /// least one id, since an empty array produces the text IN ().
        /// </summary>
        private IEnumerable<SourceFolder> ReadSourceFolders(
            int[] ids,
            CancellationToken cancellationToken)
        {
            using (TraceScope.Begin("[SourceDatabaseReader] Reading source folders.", null))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (var sqlCeConnection = OpenConnection(cancellationToken))
                {
                    var query = string.Concat(
                        "SELECT sf.SourceFolderId,sf.Path,sfd.SourceFolderDefinitionId,sfd.Path FROM SourceFolder sf RIGHT JOIN SourceFolderDefinition sfd ON sf.SourceFolderDefinitionId=sfd.SourceFolderDefinitionId WHERE sfd.DisabledAt IS NULL AND sf.SourceFolderId IN (",
                        string.Join<int>(",", ids),
                        ")");
                    using (var enumerator = sqlCeConnection.Query(query, Array.Empty<KeyValuePair<string, object>>()).GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            var item = enumerator.Current;
                            cancellationToken.ThrowIfCancellationRequested();
                            yield return new SourceFolder(
                                Convert.ToInt32(item[0]),
                                Convert.ToString(item[1], null),
                                Convert.ToInt32(item[2]),
                                Convert.ToString(item[3], null));
                        }
                    }
                }
            }
        }
    }
}
